/*
 * Holds the user's settings as public fields that XmlSerializer writes and reads. UserData is
 * marked XmlIgnore, so it is not stored and must be filled at run time.
 */
using System;
using System.Xml.Serialization;

namespace FenraNor
{
    [Serializable]
    public class UserConfig
    {
        [XmlIgnore]
        public UserData UserData;

        public string UserKey = "";
        public string Email = "";
        public string Password = "";
        public string SoftwareKey = "";
        public bool IsHardwareAccelerationEnabled = true;
        public bool IsUdpVideoPassOn = false;
        public bool IsSystemTrayEnabled = true;
        public bool IsSystemTrayConfigured = false;
        public string OnboardingVersion = "";
        public bool IsContactsProTipsHidden = false;
    }
}
