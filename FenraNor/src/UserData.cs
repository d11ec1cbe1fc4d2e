/*
 * Holds a user's profile fields, parsed from a colon-separated string and written back with "_:_"
 * separators followed by two password values.
 */
using System;

namespace FenraNor
{
    public class UserData
    {
        public string FirstName;
        public string LastName;
        public string Dob;
        public string PhoneNumber;
        public string Email;
        public string Company;
        public string Position;
        public string UserKey;

        /// <summary>
        /// Needs at least nine tokens, or the indexing throws IndexOutOfRangeException. Token 7 is
        /// skipped and token 8 becomes UserKey.
        /// </summary>
        public static UserData ProcessUserData(string userData)
        {
            string[] tokens = userData.Split(':');

            UserData data = new UserData();
            data.FirstName = tokens[0];
            data.LastName = tokens[1];
            data.Dob = tokens[2];
            data.PhoneNumber = tokens[3];
            data.Email = tokens[4];
            data.Company = tokens[5];
            data.Position = tokens[6];
            data.UserKey = tokens[8];
 
            return data;
        }

        /// <summary>
        /// Produces nine fields: the seven profile fields, then password and newPassword. UserKey
        /// is not included.
        /// </summary>
        public string ToUserDataString(string password, string newPassword)
        {
            return FirstName + "_:_" +
                   LastName + "_:_" +
                   Dob + "_:_" +
                   PhoneNumber + "_:_" +
                   Email + "_:_" +
                   Company + "_:_" +
                   Position + "_:_" +
                   password + "_:_" +
                   newPassword;
        }
    }
}
