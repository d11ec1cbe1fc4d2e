/*
 * Turns the text of form fields into user-facing error messages and fills the date-of-birth combo
 * boxes. Each Validate method runs its checks in a fixed order and returns the first failing
 * message, or null when the input passes; ValidateDOB returns an empty string instead, and the
 * PasswordBox form of ValidatePassword returns a bool. The private FieldError helpers build the
 * shared wording from a field title, so the same rule reads the same way on every form. AddMonths,
 * AddDays and AddYears cast ItemsSource to an ObservableCollection<string>, so InitializeComboBox
 * must run on each box first. Their placeholders "Day", "Month" and "Year" are the strings
 * ValidateDOB treats as unset.
 */
using FenraNor.CustomControls;
using PhoneNumbers;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace FenraNor
{
    /// <summary>
    /// Holds no state and every member is static, so each check depends only on its arguments and
    /// the field it reads.
    /// </summary>
    public class UserSettingsValidator
    {
        /// <summary>
        /// Message for a field left empty. FieldErrorRequired("Email") gives "Email cannot be
        /// empty."
        /// </summary>
        private static string FieldErrorRequired(string field)
        {
            return field + " cannot be empty.";
        }

        private static string FieldErrorWhitespaces(string field)
        {
            return field + " cannot only contain whitespaces.";
        }

        private static string FieldErrorPrefix(string field)
        {
            return field + " already has a prefix.";
        }

        private static string FieldErrorInvalid(string field)
        {
            return field + " is invalid.";
        }

        /// <summary>
        /// The title and limit fill {0} and {1}, so ("Company", 45) gives "Company exceeds 45
        /// characters."
        /// </summary>
        private static string FieldErrorLarge(string field, int maxLength)
        {
            return string.Format("{0} exceeds {1} characters.", field, maxLength);
        }

        private static string FieldErrorSmall(string field, int minLength)
        {
            return string.Format("{0} is under the minimum character limit of {1}.", field, minLength);
        }

        private static string FieldErrorExists(string field)
        {
            return field + " already exists.";
        }

        /// <summary>
        /// Both bounds are printed inclusive and joined by a hyphen: ("Email", 6, 128) gives "Email
        /// must be between 6-128 characters."
        /// </summary>
        private static string FieldErrorLength(string field, int minLength, int maxLength)
        {
            return string.Format("{0} must be between {1}-{2} characters.", field, minLength, maxLength);
        }

        private static string FieldErrorDoubleSpaces(string field)
        {
            return field + " must not contain double spaces.";
        }

        private static string FieldErrorInUse(string field)
        {
            return field + " is already in use.";
        }

        /// <summary>
        /// The bounds are taken as strings and printed exactly as given, which lets ValidateRange
        /// echo the caller's bound text unchanged.
        /// </summary>
        private static string FieldErrorRange(string field, string minValue, string maxValue)
        {
            return field + " must be within [" + minValue + ", " + maxValue + "] range.";
        }

        /// <summary>
        /// A collection is assigned only when none is set, so a second call keeps the existing
        /// list. It must run before AddMonths, AddDays or AddYears, which cast the source.
        /// </summary>
        public static void InitializeComboBox(ComboBox box)
        {
            if (box.ItemsSource == null)
            {
                box.ItemsSource = new ObservableCollection<string>();
            }
        }

        /// <summary>
        /// Fills the box with the "Month" placeholder at index 0, then twelve "MMM" month
        /// abbreviations.
        /// </summary>
        public static void AddMonths(ComboBox box)
        {
            // The year is only a base for month names. Starting on day 1 means AddMonths never
            // clamps the day.
            DateTime dateTime = new DateTime(2000, 1, 1);
            // The cast assumes InitializeComboBox has already set an ObservableCollection<string>
            // as the ItemsSource. Any other source throws here.
            ObservableCollection<string> observableCollection = (ObservableCollection<string>)box.ItemsSource;
            // Clearing first lets the method be called again without duplicating entries.
            observableCollection.Clear();
            observableCollection.Add("Month");
            for (int i = 0; i < 12; i++)
            {
                // Each pass moves the same date on by one month, so the abbreviations run from the
                // first month of the year to the twelfth in order.
                observableCollection.Add(dateTime.ToString("MMM"));
                dateTime = dateTime.AddMonths(1);
            }
        }

        /// <summary>
        /// total is the number of days offered. For example, 29 gives "Day" followed by "1" to
        /// "29". Zero or a negative total leaves only the placeholder.
        /// </summary>
        public static void AddDays(ComboBox box, int total)
        {
            ObservableCollection<string> observableCollection = (ObservableCollection<string>)box.ItemsSource;
            observableCollection.Clear();
            // Index 0 holds the placeholder, so each day number equals its index in the list.
            observableCollection.Add("Day");
            for (int i = 1; i <= total; i++)
            {
                observableCollection.Add(i.ToString());
            }
        }

        public static void AddYears(ComboBox box)
        {
            // DateTime.Now is read once, so the first year listed is the local year at the moment
            // of the call.
            DateTime now = DateTime.Now;
            ObservableCollection<string> observableCollection = (ObservableCollection<string>)box.ItemsSource;
            observableCollection.Clear();
            // This placeholder is the exact string ValidateDOB treats as an unset year.
            observableCollection.Add("Year");
            int year = now.Year;
            // The list runs from the current year back 150 years inclusive, which is 151 entries
            // after the placeholder.
            for (int i = year; i >= year - 150; i--)
            {
                observableCollection.Add(i.ToString());
            }
        }

        private static bool IsIPv4(string value)
        {
            string[] octets = value.Split('.');
            if (octets.Length != 4)
            {
                return false;
            }
            foreach (string octet in octets)
            {
                int result;
                if (int.TryParse(octet, out result))
                {
                    // Comparing the parsed value's length with the text rejects forms like "01" or
                    // "+1", which int.TryParse accepts. The 0..255 bound keeps each octet in byte
                    // range.
                    if (result.ToString().Length.Equals(octet.Length) && result >= 0 && result <= 255)
                    {
                        continue;
                    }
                }
                // Reached when a part is empty or not a number, carries extra characters such as a
                // sign or a leading zero, or lies outside 0..255. One bad part rejects the whole
                // address.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null for a valid dotted IPv4 address. Empty or whitespace text gets the required
        /// message, and every other failure gets the same invalid message.
        /// </summary>
        public static string ValidateIpAddress(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return FieldErrorRequired("IP Address");
            }
            if (text.Split('.').Length != 4)
            {
                return FieldErrorInvalid("IP Address");
            }
            if (!IsIPv4(text))
            {
                return FieldErrorInvalid("IP Address");
            }
            return null;
        }

        public static string ValidateIpAddress(InputField field)
        {
            return ValidateIpAddress(field.Text);
        }

        /// <summary>
        /// title appears in every message. The field text is parsed first and then both bounds. For
        /// "70" against "1" and "65", the result is "X must be within [1, 65] range." when the
        /// title is "X".
        /// </summary>
        public static string ValidateRange(InputField field, string minValue, string maxValue, string title)
        {
            string text = field.Text;
            if (string.IsNullOrEmpty(text))
            {
                return FieldErrorRequired(title);
            }
            // Non-numeric input, or bounds that are not integers, get the range message rather
            // than an invalid message. Both bounds are inclusive.
            if (int.TryParse(text, out var value) && int.TryParse(minValue, out var min) && int.TryParse(maxValue, out var max))
            {
                if (value < min || value > max)
                {
                    return FieldErrorRange(title, minValue, maxValue);
                }
            }
            else
            {
                return FieldErrorRange(title, minValue, maxValue);
            }
            return null;
        }

        /// <summary>
        /// Only an empty string fails. Text made of spaces passes unchanged.
        /// </summary>
        public static string ValidateString(InputField field, string title)
        {
            return string.IsNullOrEmpty(field.Text) ? (title + " cannot be empty.") : null;
        }

        /// <summary>
        /// Gives a yes or no answer with no message text.
        /// </summary>
        public static bool ValidateIPv4(string ipString)
        {
            if (string.IsNullOrWhiteSpace(ipString))
            {
                return false;
            }
            string[] octets = ipString.Split('.');
            if (octets.Length != 4)
            {
                return false;
            }
            // byte.TryParse gives the same 0..255 range but, unlike IsIPv4, it accepts octets with
            // leading zeros such as "010".
            return octets.All(octet => byte.TryParse(octet, out var _));
        }

        public static string ValidatePort(string text)
        {
            // Empty text gets its own message. Text that int.TryParse cannot read, such as "80a",
            // falls to the range message.
            if (string.IsNullOrEmpty(text))
            {
                return "Port cannot be empty.";
            }
            // Both ends are inclusive, so 0 is rejected and 65535 is accepted.
            if (int.TryParse(text, out var result))
            {
                if (result < 1 || result > 65535)
                {
                    return "Please enter a valid port within [1, 65535] range.";
                }
            }
            else
            {
                return "Please enter a valid port within [1, 65535] range.";
            }
            return null;
        }

        public static string ValidatePort(InputField field)
        {
            return ValidatePort(field.Text);
        }

        public static string ValidateIpAndPortOutput(InputField field)
        {
            string text = field.Text;
            // An empty field is accepted, which makes this output address optional.
            if (text.Length == 0)
            {
                return null;
            }
            // Any extra colon gives more than two parts and the format message.
            string[] parts = text.Split(':');
            if (parts.Length != 2)
            {
                return "Invalid format, please refer to this example: 127.0.0.1:56000";
            }
            string error = ValidateIpAddress(parts[0]);
            if (error != null)
            {
                return error;
            }
            return ValidatePort(parts[1]);
        }

        /// <summary>
        /// Checks run in this order: trim, required, allowed characters, length, then double
        /// spaces, and the first failure wins. "Mary  Ann" passes the character and length rules
        /// but fails on the double space.
        /// </summary>
        public static string ValidateFirstName(InputField field)
        {
            // Trimming first means a whitespace-only entry becomes empty and gets the required
            // message, not the whitespace message.
            string text = field.Text.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return FieldErrorRequired("First Name");
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return FieldErrorWhitespaces("First Name");
            }
            text = text.Trim();
            if (!Regex.IsMatch(text, "^[a-zA-Z-' ]+$"))
            {
                return "Only letters, hyphens, apostrophes and spaces are allowed.";
            }
            // The character rule has already passed and the trimmed text is non-empty, so only the
            // 45-character upper bound can fail here.
            if (!Regex.IsMatch(text, "^.{1,45}$"))
            {
                return FieldErrorLarge("First Name", 45);
            }
            if (text.Contains("  "))
            {
                return FieldErrorDoubleSpaces("First Name");
            }
            return null;
        }

        /// <summary>
        /// Same rules as ValidateFirstName, except that empty and whitespace are tested on the raw
        /// text before trimming. Here "   " gets the whitespace message rather than the required
        /// one.
        /// </summary>
        public static string ValidateSecondName(InputField field)
        {
            string text = field.Text;
            if (string.IsNullOrEmpty(text))
            {
                return FieldErrorRequired("Last Name");
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return FieldErrorWhitespaces("Last Name");
            }
            text = text.Trim();
            if (!Regex.IsMatch(text, "^[a-zA-Z-' ]+$"))
            {
                return "Only letters, hyphens, apostrophes and spaces are allowed.";
            }
            if (!Regex.IsMatch(text, "^.{1,45}$"))
            {
                return FieldErrorLarge("Last Name", 45);
            }
            if (text.Contains("  "))
            {
                return FieldErrorDoubleSpaces("Last Name");
            }
            return null;
        }

        /// <summary>
        /// isEmailInUse is computed by the caller and checked last. A malformed address gets the
        /// format message even when the flag is set.
        /// </summary>
        public static string ValidateEmail(InputField field, bool isEmailInUse)
        {
            string text = field.Text;
            if (string.IsNullOrEmpty(text))
            {
                return FieldErrorRequired("Email");
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return FieldErrorWhitespaces("Email");
            }
            text = text.Trim();
            if (!Regex.IsMatch(text, "^.{6,128}$"))
            {
                return FieldErrorLength("Email", 6, 128);
            }
            // The final label after the last dot must be 2 to 4 word characters. Length is checked
            // before the format.
            if (!Regex.IsMatch(text, "^[\\w-\\.]+@([\\w-]+\\.)+[\\w-]{2,4}$"))
            {
                return "Please enter your email address in format: yourname@example.com";
            }
            if (isEmailInUse)
            {
                return FieldErrorInUse("Email");
            }
            return null;
        }


        /// <summary>
        /// Text that trims to empty gets the required message, so spaces alone are reported as
        /// missing.
        /// </summary>
        public static string ValidateMobileNumber(InputField field)
        {
            string text = field.Text;
            if (string.IsNullOrEmpty(text.Trim()))
            {
                return FieldErrorRequired("Contact Number");
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return FieldErrorWhitespaces("Contact Number");
            }
            text.Trim();
            // Parse is called with no default region, so the number must carry its own country
            // code after a leading plus.
            if (!text.StartsWith("+"))
            {
                return "Contact number should start with a + sign followed by country code.";
            }
            // The 8..16 bounds count the plus sign and any other characters typed.
            if (text.Length < 8 || text.Length > 16)
            {
                return FieldErrorLength("Contact Number", 8, 16);
            }
            // GetInstance returns the library's shared PhoneNumberUtil rather than building a
            // parser per call.
            PhoneNumberUtil phoneUtil = PhoneNumberUtil.GetInstance();
            try
            {
                // IsValidNumber checks the parsed number against the numbering plan of its region.
                // A number that parses but fails that check drops to the invalid message at the
                // end.
                PhoneNumber number = phoneUtil.Parse(text, null);
                if (phoneUtil.IsValidNumber(number))
                {
                    return null;
                }
            }
            catch (NumberParseException ex)
            {
                // Only an unknown country code gets its own message. Every other parse failure,
                // and a parsed number that IsValidNumber rejects, falls through to the generic
                // invalid message.
                if (ex.ErrorType == ErrorType.INVALID_COUNTRY_CODE)
                {
                    return "Invalid country code.";
                }
            }
            return FieldErrorInvalid("Contact Number");
        }

        /// <summary>
        /// Company is optional, so empty text passes. Unlike the name checks it allows digits but
        /// not hyphens or apostrophes. The text is not trimmed, so a leading space counts toward
        /// the 45 limit.
        /// </summary>
        public static string ValidateCompany(InputField field)
        {
            string text = field.Text;
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return FieldErrorWhitespaces("Company");
            }
            if (!Regex.IsMatch(text, "^[a-zA-Z0-9 ]+$"))
            {
                return "Only letters, numbers and spaces are allowed.";
            }
            if (!Regex.IsMatch(text, "^.{1,45}$"))
            {
                return FieldErrorLarge("Company", 45);
            }
            if (text.Contains("  "))
            {
                return FieldErrorDoubleSpaces("Company");
            }
            return null;
        }

        /// <summary>
        /// Optional like ValidateCompany, with hyphens also allowed. For example, "Senior Engineer
        /// - Video" passes every rule.
        /// </summary>
        public static string ValidatePosition(InputField field)
        {
            string text = field.Text;
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return FieldErrorWhitespaces("Position");
            }
            if (!Regex.IsMatch(text, "^[a-zA-Z0-9- ]+$"))
            {
                return "Only letters, numbers, hyphens and spaces are allowed.";
            }
            if (!Regex.IsMatch(text, "^.{1,45}$"))
            {
                return FieldErrorLarge("Position", 45);
            }
            if (text.Contains("  "))
            {
                return FieldErrorDoubleSpaces("Position");
            }
            return null;
        }

        public static string ValidateUriInput(InputField field)
        {
            // These words are complete inputs on their own. "smpte" and "idle" appear only here,
            // so they are accepted as whole words but not as the start of a longer token.
            string[] prefixes = { "testsource", "testpattern", "smpte", "colourbars", "idle" };
            string[] allPrefixes = { "rtsp://", "rtp://", "mp2ts://", "mpg://", "mp2ps://", "Trtsp://", "Trtp://", "Tmp2ts://", "Tmp2ps://", "Tmpg://", "rtspt://", "rtpt://", "mp2tst://", "mp2pst://", "mpgt://", "sdp://", "udp://", "http://", "https://", "tcp://", "csi://", "file://", "HDMI", "SDI", "HDI", "USB", "COMP", "/dev/video", "WEBCAM", "testsource", "testpattern", "colourbars" };
            if (string.IsNullOrEmpty(field.Text))
            {
                return FieldErrorRequired("URI Input");
            }
            if (string.IsNullOrWhiteSpace(field.Text))
            {
                return FieldErrorWhitespaces("URI Input");
            }
            // The 400 limit covers the whole raw text, spaces included. Each token is also limited
            // to 100 characters below.
            if (field.Text.Length > 400)
            {
                return FieldErrorLarge("URI Input", 400);
            }

            // Split() with no arguments splits on any whitespace. Two spaces in a row produce an
            // empty token, which then fails the prefix check.
            var totalInputs = field.Text.Trim().Split();
            if (totalInputs.Length == 0)
            {
                return FieldErrorRequired("URI Input");
            }
            // Five tokens, such as "HDMI1 HDMI2 SDI1 SDI2 USB1", are rejected before any prefix is
            // looked at.
            if (totalInputs.Length > 4)
            {
                return "URI Input must have up to 4 inputs.";
            }

            // An exact keyword such as "idle" ends validation with success, so any tokens after it
            // are not checked.
            foreach (var t in totalInputs)
            {
                if (prefixes.Any(e => t.Equals(e)))
                {
                    return null;
                }

                // StartsWith with a string argument is case-sensitive and uses the current
                // culture, so "hdmi1" fails while "HDMI1" passes.
                if (!allPrefixes.Any(e => t.StartsWith(e)))
                {
                    return "URI Input must start with a valid prefix.";
                }

                // Requires text after the matched prefix, so a bare "USB" is rejected here even
                // though it passed the line above.
                if (!allPrefixes.Any(e => t.StartsWith(e) && t.Length > e.Length))
                {
                    return "URI Input must be valid.";
                }

                // The per-token limit runs after the prefix checks, so an overlong token with a
                // bad prefix reports the prefix error instead.
                if (t.Length > 100)
                {
                    return FieldErrorLarge("URI Input", 100);
                }
            }

            return null;
        }

        public static string ValidateUriNickname(InputField field)
        {
            // The field is optional. The trimmed length must be 5..25, and surrounding spaces do
            // not count.
            var text = field.Text.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(field.Text))
            {
                return FieldErrorWhitespaces("Nickname");
            }
            // "Cam 1" is exactly 5 characters and passes, while "Cam1" gets the length message.
            return text.Length < 5 || text.Length > 25 ? FieldErrorLength("Nickname", 5, 25) : null;
        }

        /// <summary>
        /// Unlike the nickname, the preset name is required and its length counts surrounding
        /// spaces, since field.Text is not trimmed. " Cam1" is 5 characters and passes.
        /// </summary>
        public static string ValidateUriPresetName(InputField field)
        {
            if (string.IsNullOrEmpty(field.Text))
            {
                return FieldErrorRequired("Preset Name");
            }
            if (string.IsNullOrWhiteSpace(field.Text))
            {
                return FieldErrorWhitespaces("Preset Name");
            }
            return (field.Text.Length < 5 || field.Text.Length > 25) ? FieldErrorLength("Preset Name", 5, 25) : null;
        }

        /// <summary>
        /// The checks run in a fixed order and only the first failing rule is shown. The result is
        /// ShowError's, so it is true when there is no error, or when the template has no error
        /// block.
        /// </summary>
        public static bool ValidatePassword(PasswordBox field)
        {
            // Because of the trim, surrounding spaces count toward neither the 8..45 length nor
            // any character rule.
            string text = field.Password.Trim();
            string error = null;
            if (string.IsNullOrEmpty(text))
            {
                error = FieldErrorRequired("Password");
            }
            else if (!Regex.IsMatch(text, "[a-z]+"))
            {
                error = "At least one lower case letter is required.";
            }
            else if (!Regex.IsMatch(text, "[A-Z]+"))
            {
                error = "At least one upper case letter is required.";
            }
            else if (Regex.IsMatch(text, "[_+=.,]"))
            {
                error = "_+=., are not allowed.";
            }
            else if (!Regex.IsMatch(text, "[!@#$%^&*()\\[{\\]};:<>|/?-]"))
            {
                error = "At least one special character is required.";
            }
            else if (!Regex.IsMatch(text, "[0-9]+"))
            {
                error = "At least one numeric value is required.";
            }
            else if (!Regex.IsMatch(text, "^.{8,45}$"))
            {
                error = FieldErrorLength("Password", 8, 45);
            }
            // ShowError both displays the message and supplies the return value.
            return ShowError(field, error);
        }

        /// <summary>
        /// Unlike the PasswordBox overload, the password is not trimmed and the length is checked
        /// first, so the message shown for a given input can differ between the two forms.
        /// </summary>
        public static string ValidatePassword(CustomPasswordBox field)
        {
            // For "abc", this overload reports the length message, while the PasswordBox overload
            // would first report the missing upper case letter.
            var password = field.Password;
            if (string.IsNullOrEmpty(password))
            {
                return FieldErrorRequired("Password");
            }
            if (!Regex.IsMatch(password, "^.{8,45}$"))
            {
                return FieldErrorLength("Password", 8, 45);
            }
            if (!Regex.IsMatch(password, "[A-Z]+"))
            {
                return "At least one uppercase letter is required.";
            }
            if (!Regex.IsMatch(password, "[a-z]+"))
            {
                return "At least one lowercase letter is required.";
            }
            if (!Regex.IsMatch(password, "[0-9]+"))
            {
                return "At least one numeric value is required.";
            }
            if (Regex.IsMatch(password, "[_+=.,]"))
            {
                return "_+=., are not allowed.";
            }
            if (!Regex.IsMatch(password, "[!@#$%^&*()\\[{\\]};:<>|/?-]"))
            {
                return "At least one special character is required.";
            }
            return null;
        }

        /// <summary>
        /// otherPassword is the value the caller took from the first password field. An empty
        /// confirmation gets its own message before any comparison.
        /// </summary>
        public static string ValidateConfirmPassword(CustomPasswordBox field, string otherPassword)
        {
            if (string.IsNullOrEmpty(field.Password))
            {
                return "Password needs to be confirmed.";
            }
            // The comparison is ordinal and case-sensitive, so "Secret1!" and "secret1!" do not
            // match.
            if (otherPassword != field.Password)
            {
                return "Passwords do not match.";
            }
            return null;
        }

        /// <summary>
        /// Device names allow only letters, digits and spaces, from 1 to 16 characters as measured
        /// on field.Text.
        /// </summary>
        public static string ValidateDeviceName(InputField field)
        {
            string text = field.Text;
            if (string.IsNullOrEmpty(text))
            {
                return FieldErrorRequired("Displayed Name");
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return FieldErrorWhitespaces("Displayed Name");
            }
            text.Trim();
            // The character rule runs before the length rule, so "Camera_01" reports the character
            // message whatever its length.
            if (!Regex.IsMatch(text, "^[A-Za-z0-9 ]*$"))
            {
                return "Only letters, numbers and spaces are allowed.";
            }
            if (!Regex.IsMatch(text, "^.{1,16}$"))
            {
                return FieldErrorLarge("Displayed Name", 16);
            }
            if (text.Contains("  "))
            {
                return FieldErrorDoubleSpaces("Displayed Name");
            }
            return null;
        }

        /// <summary>
        /// Same rules and messages as the InputField overload, applied to a plain WPF TextBox.
        /// </summary>
        public static string ValidateDeviceName(TextBox field)
        {
            string text = field.Text;
            if (string.IsNullOrEmpty(text))
            {
                return FieldErrorRequired("Displayed Name");
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return FieldErrorWhitespaces("Displayed Name");
            }
            text.Trim();
            if (!Regex.IsMatch(text, "^[A-Za-z0-9 ]*$"))
            {
                return "Only letters, numbers and spaces are allowed.";
            }
            if (!Regex.IsMatch(text, "^.{1,16}$"))
            {
                return FieldErrorLarge("Displayed Name", 16);
            }
            if (text.Contains("  "))
            {
                return FieldErrorDoubleSpaces("Displayed Name");
            }
            return null;
        }

        /// <summary>
        /// Same rules as ValidateDeviceName with a 32-character limit. "Main Server 2" passes.
        /// </summary>
        public static string ValidateServerName(TextBox field)
        {
            string text = field.Text;
            if (string.IsNullOrEmpty(text))
            {
                return FieldErrorRequired("Server Name");
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return FieldErrorWhitespaces("Server Name");
            }
            text.Trim();
            if (!Regex.IsMatch(text, "^[A-Za-z0-9 ]*$"))
            {
                return "Only letters, numbers and spaces are allowed.";
            }
            if (!Regex.IsMatch(text, "^.{1,32}$"))
            {
                return FieldErrorLarge("Server Name", 32);
            }
            if (text.Contains("  "))
            {
                return FieldErrorDoubleSpaces("Server Name");
            }
            return null;
        }

        /// <summary>
        /// Setting isEmptyAcceptable lets the field be cleared without an error. Even then, spaces
        /// alone still get the whitespace message.
        /// </summary>
        public static string ValidateDeviceNameOnChange(InputField field, bool isEmptyAcceptable)
        {
            string text = field.Text;
            if (string.IsNullOrEmpty(text))
            {
                if (!isEmptyAcceptable)
                {
                    return FieldErrorRequired("Device Name");
                }
                return null;
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return FieldErrorWhitespaces("Device Name");
            }
            text.Trim();
            if (!Regex.IsMatch(text, "^[A-Za-z0-9 ]*$"))
            {
                return "Only letters, numbers and spaces are allowed.";
            }
            if (!Regex.IsMatch(text, "^.{1,16}$"))
            {
                return FieldErrorLarge("Device Name", 16);
            }
            if (text.Contains("  "))
            {
                return FieldErrorDoubleSpaces("Device Name");
            }
            return null;
        }

        /// <summary>
        /// isKeyInvalid and isKeyInUse come from the caller and are read only after the format
        /// passes. "ABCD-EFGH-IJKL-MNO" reports the length message even when a flag is set.
        /// </summary>
        public static string ValidateSoftwareKey(InputField field, bool isKeyInvalid, bool isKeyInUse)
        {
            string text = field.Text;
            if (string.IsNullOrEmpty(text))
            {
                return FieldErrorRequired("Software Key");
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return FieldErrorWhitespaces("Software Key");
            }
            // 19 is 16 key characters plus 3 hyphens, as in "ABCD-EFGH-IJKL-MNOP". Together with
            // the 4-character segment check this forces exactly four groups.
            if (field.Text.Length != 19)
            {
                return "Software Key must be 16 characters, excluding hyphens.";
            }
            // The total length is already 19, but "ABCDE-FGH-IJKL-MNOP" still has a 5-character
            // group and is caught in this loop. Nineteen characters without hyphens form one group
            // and fail the same way.
            string[] array = field.Text.Split('-');
            foreach (string text2 in array)
            {
                if (text2.Length != 4)
                {
                    return "Software Key must be 16 characters, excluding hyphens.";
                }
                // Each group is exactly four characters by now, so a symbol as in "AB#D" gets the
                // character message.
                if (!Regex.IsMatch(text2, "^[0-9a-zA-Z]*$"))
                {
                    return "Software Key can only contain numbers, letters and hyphen separators.";
                }
            }
            // The invalid flag is checked before the in-use flag, so a key with both set is
            // reported as invalid.
            if (isKeyInvalid)
            {
                return FieldErrorInvalid("Software Key");
            }
            if (isKeyInUse)
            {
                return FieldErrorInUse("Software Key");
            }
            return null;
        }

        /// <summary>
        /// Trimming is done before the length check. "  Main  " counts as 4 and fails the 5..15
        /// rule.
        /// </summary>
        public static string ValidateCanvasPresetName(InputField field)
        {
            string text = field.Text;
            if (string.IsNullOrEmpty(text))
            {
                return FieldErrorRequired("Preset Name");
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return FieldErrorWhitespaces("Preset Name");
            }
            text = text.Trim();
            if (text.Length < 5 || text.Length > 15)
            {
                return FieldErrorLength("Preset Name", 5, 15);
            }
            return null;
        }

        /// <summary>
        /// Same required, whitespace and 5..15 length rules as ValidateCanvasPresetName, plus a ban
        /// on the reserved name GroupControl.Unassigned.
        /// </summary>
        public static string ValidateCanvasGroupName(InputField field)
        {
            string text = field.Text;
            if (string.IsNullOrEmpty(field.Text))
            {
                return FieldErrorRequired("Group Name");
            }
            if (string.IsNullOrWhiteSpace(field.Text))
            {
                return FieldErrorWhitespaces("Group Name");
            }
            text = text.Trim();
            if (text.Length < 5 || text.Length > 15)
            {
                return FieldErrorLength("Group Name", 5, 15);
            }
            // This is an exact, case-sensitive comparison with the reserved group name.
            if (text == GroupControl.Unassigned)
            {
                return "Group Name cannot be 'Unassigned'.";
            }
            return null;
        }

        /// <summary>
        /// The saved server list is passed so that a new ID can be compared with each
        /// ServerModel.Id.
        /// </summary>
        public static string ValidateServerId(InputField field, System.Collections.Generic.List<ServerModel> servers)
        {
            return ValidateServerId(field.Text, servers);
        }

        /// <summary>
        /// The single-server form: there is no saved list to check against.
        /// </summary>
        public static string ValidateServerId(CustomInputField field)
        {
            return ValidateServerId(field.Text, new System.Collections.Generic.List<ServerModel>());
        }

        /// <summary>
        /// Checks run in this order: required, whitespace, double spaces, duplicate, then the
        /// character and length rules of the chosen ID form.
        /// </summary>
        private static string ValidateServerId(string text, System.Collections.Generic.List<ServerModel> servers)
        {
            if (string.IsNullOrEmpty(text))
            {
                return FieldErrorRequired("Server ID");
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return FieldErrorWhitespaces("Server ID");
            }
            text.Trim();
            // A length of 15 or any hyphen selects the hyphenated ID form with a 15-character
            // minimum. Any other input is treated as the 32-character form with letters, digits
            // and spaces only.
            bool isHyphenatedId = text.Length == 15 || text.Contains("-");
            if (text.Contains("  "))
            {
                return FieldErrorDoubleSpaces("Server ID");
            }
            // The duplicate check runs before the format checks, so an ID already in the list is
            // reported as existing even if it is also malformed.
            if (servers.Any(server => server.Id == text))
            {
                return FieldErrorExists("Server ID");
            }
            if (isHyphenatedId)
            {
                // "ABC-123" takes this branch and gets the 15-character minimum. A 15-character ID
                // containing a space also lands here, because of its length, and fails this
                // character rule.
                if (!Regex.IsMatch(text, "^[A-Za-z0-9-]*$"))
                {
                    return "Only letters, numbers and hyphens are allowed.";
                }
                if (text.Length < 15)
                {
                    return FieldErrorSmall("Server ID", 15);
                }
            }
            else
            {
                // "abc def" has 7 characters and no hyphen, so it takes this branch and gets the
                // 32-character minimum message.
                if (!Regex.IsMatch(text, "^[A-Za-z0-9 ]*$"))
                {
                    return "Only letters, numbers and spaces are allowed.";
                }
                if (text.Length < 32 && !isHyphenatedId)
                {
                    return FieldErrorSmall("Server ID", 32);
                }
            }
            return null;
        }

        /// <summary>
        /// isRequired false lets an empty key pass, for servers saved without a key.
        /// </summary>
        public static string ValidateServerKey(InputField field, bool isRequired)
        {
            return ValidateServerKey(field.Text, isRequired);
        }

        /// <summary>
        /// The single-server form, where every server has a key.
        /// </summary>
        public static string ValidateServerKey(CustomInputField field)
        {
            return ValidateServerKey(field.Text, true);
        }

        private static string ValidateServerKey(string text, bool isRequired)
        {
            // When the key is optional, only a truly empty field is skipped. Spaces alone still
            // get the whitespace error.
            if (!isRequired && text.Length == 0)
            {
                return null;
            }
            if (string.IsNullOrEmpty(text))
            {
                return FieldErrorRequired("Server Key");
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return FieldErrorWhitespaces("Server Key");
            }
            text.Trim();
            // Keys have no length bounds, only the character and double-space rules.
            if (!Regex.IsMatch(text, "^[A-Za-z0-9 ]*$"))
            {
                return "Only letters, numbers and spaces are allowed.";
            }
            if (text.Contains("  "))
            {
                return FieldErrorDoubleSpaces("Server Key");
            }
            return null;
        }

        /// <summary>
        /// Returns an empty string, not null, both on success and when all three parts are still on
        /// their placeholders. Any mix of set and unset parts gives the missing-fields message.
        /// </summary>
        public static string ValidateDOB(string day, string month, string year)
        {
            bool hasDay = true;
            bool hasMonth = true;
            bool hasYear = true;
            // These placeholder strings match the index-0 entries that AddDays, AddMonths and
            // AddYears add.
            if (day == "Day")
            {
                hasDay = false;
            }
            if (month == "Month")
            {
                hasMonth = false;
            }
            if (year == "Year")
            {
                hasYear = false;
            }
            if (!hasDay && !hasMonth && !hasYear)
            {
                return "";
            }
            if (hasDay && hasMonth && hasYear)
            {
                // Month names come from AddMonths, which formats with the current culture, so
                // parsing here must use the same culture to round-trip.
                int monthNumber = DateTime.ParseExact(month, "MMM", CultureInfo.CurrentCulture).Month;
                // The three selections must form a real calendar date. A day the month lacks, such
                // as 31 with February, makes the DateTime constructor throw.
                DateTime dateTime = new DateTime(int.Parse(year), monthNumber, int.Parse(day));
                long ticks = (DateTime.Now - dateTime).Ticks;
                // The age span is turned into a DateTime counted from year 1, so subtracting 1
                // gives whole years elapsed. A span of 18.4 years lands in year 19, giving 18,
                // which passes. A birth date in the future gives non-positive ticks and fails.
                if (ticks > 0L && new DateTime(ticks).Year - 1 >= 18)
                {
                    return "";
                }
                return "You must be from 18 to 150 years old to register an account.";
            }
            return "Date of Birth cannot be missing fields.";
        }

        /// <summary>
        /// Hides the template's hint text block once the box holds any character, and shows it
        /// again when the box is empty.
        /// </summary>
        public static void OnPasswordChanged(PasswordBox field)
        {
            // The template may not be applied yet, so the lookup is retried once after
            // ApplyTemplate.
            TextBlock textBlock = field.Template.FindName("HintTextBlock", field) as TextBlock;
            if (textBlock == null)
            {
                field.ApplyTemplate();
                textBlock = (field.Template.FindName("HintTextBlock", field) as TextBlock);
            }
            // Spaces count toward Length, so a single space already hides the hint.
            if (field.Password.Length > 0)
            {
                textBlock.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                textBlock.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// An error is shown through the block's tooltip. Returns true when the error is null, or
        /// when the template has no "errorMessage" element.
        /// </summary>
        public static bool ShowError(PasswordBox field, string error)
        {
            // Same retry as OnPasswordChanged: if the template has not been applied, it is applied
            // once and the lookup is repeated.
            TextBlock textBlock = field.Template.FindName("errorMessage", field) as TextBlock;
            if (textBlock == null)
            {
                field.ApplyTemplate();
                textBlock = (field.Template.FindName("errorMessage", field) as TextBlock);
            }
            if (textBlock != null)
            {
                if (error == null)
                {
                    textBlock.Visibility = System.Windows.Visibility.Collapsed;
                    return true;
                }
                textBlock.Visibility = System.Windows.Visibility.Visible;
                // The message is shown only through the block's tooltip, not as its text.
                textBlock.ToolTip = error;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The field shows the error in its own message line. Returns true when there is none.
        /// </summary>
        public static bool ShowError(InputField field, string error)
        {
            // The message, null included, is stored on the field as given, and the result is true
            // only for null.
            field.Error = error;
            return error == null;
        }
    }
}
