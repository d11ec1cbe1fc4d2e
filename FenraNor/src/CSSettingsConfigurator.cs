/*
 * Thin wrappers around CLISettingsConfigurator. The static methods forward server and system
 * configuration to its static members, and the instance methods load system settings and product
 * keys through one wrapped object built from the key given to the constructor.
 */
using CLIInfinity;
using FenraNorLib;

namespace FenraNor
{
	/// <summary>
	/// Management of settings files and keys
	/// Will allow save, load
	/// </summary>
	internal class CSSettingsConfigurator
	{
		/// <summary>
		/// Set once in the constructor and used by both instance methods.
		/// </summary>
		private CLISettingsConfigurator _cliObject = null;


		public CSSettingsConfigurator(string strEncKey)
		{
			_cliObject = new CLISettingsConfigurator(strEncKey);
		}

		public static void SetServerConfig(string ip, int port, int rdvPort)
		{
			CLISettingsConfigurator.SetServerConfig(ip, port, rdvPort);
		}

		public static void RemoveServerConfig()
		{
			// Clears the server address and port but passes the current ServerConfig RdvPort back
			// in, so that value is kept.
			SetServerConfig("", 0, ServerConfig.Instance.RdvPort);
		}

		public static void SetServerConfig(string id, string key)
		{
			CLISettingsConfigurator.SetServerConfig(id, key);
		}

		public static string ValidateServerConfig(string id, string key)
		{
			return CLISettingsConfigurator.ValidateServerConfig(id, key);
		}

		public static void SetSystemConfig(string config)
		{
			CLISettingsConfigurator.SetSystemConfig(config);
		}

		public string LoadSystemSettings(string strKey)
		{
			return _cliObject.LoadSystemSettings(strKey);
		}

		public string LoadProductKey(string strEmail)
		{
			return _cliObject.LoadProductKey(strEmail);
		}
	}
}
