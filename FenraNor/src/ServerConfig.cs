/*
 * Holds the client's saved settings, serialized as XML under a serverConfig root and shared
 * through the static Instance. GetCurrentUser looks up a user, defaulting to the remembered key,
 * and HasProModeFeature reads GroupFeatures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace FenraNor
{
	[Serializable]
	[XmlRoot("serverConfig")]
	public class ServerConfig
	{
		public string Ip = "203.0.113.10";
		public int Port = 55443;
		public int RdvPort = 45000;
		public bool IsEnterprise;
		
		[XmlIgnore]
		public static string MinimumServerVersion = "1.0.54";
		
		public string GroupFeatures = "";

		public string Id = "";

		public List<ServerModel> Servers = new List<ServerModel>();

		public bool IsConfigured;


		public string RememberMeUserKey = "";
		public List<UserConfig> Users = new List<UserConfig>();

		public string Key = "";

		public bool IsContactsProTipsHidden = false;
		public bool IsUdpVideoPassOn = false;
		public bool IsHardwareAccelerationEnabled = true;
		public bool IsSystemTrayEnabled = true;
		public bool IsSystemTrayConfigured = false;

		public static ServerConfig Instance = new ServerConfig();

		[XmlIgnore]
		public static string MinimumOnboardingVersion = "1.0.7";
		public string OnboardingVersion = "";
		

		public UserConfig GetCurrentUser(string userKey = null)
		{
			if (userKey == null)
			{
				userKey = RememberMeUserKey;
			}

			// Tries UserKey first, then treats the key as an email; returns null if nothing
			// matches.
			return Users.FirstOrDefault(u => u.UserKey == userKey) ?? Users.FirstOrDefault(u => u.Email == userKey);
		}

		public bool HasProModeFeature()
		{
			// Case-sensitive exact token match: "X,PRO_MODE" passes, but "X, PRO_MODE" does not
			// because of the space.
			return GroupFeatures.Split(',').Contains("PRO_MODE");
		}
	}
}
