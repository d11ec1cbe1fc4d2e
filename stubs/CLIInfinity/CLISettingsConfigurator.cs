// A plain stand-in for the native CLIInfinity engine and the server behind it, which can't be
// had. It never opens a socket and does no video.

using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace CLIInfinity
{
    /// <summary>
    /// Keeps the settings the program hands over, in memory for the life of the process, under
    /// "category/name". The engine answers each "get_name" request of that category from them.
    /// </summary>
    public class CLISettingsConfigurator
    {
        private static readonly Dictionary<string, JsonNode> _kept = new Dictionary<string, JsonNode>();

        /// <summary>
        /// The stand-in has no settings file, so it needs no key to read one.
        /// </summary>
        public CLISettingsConfigurator(string strEncKey)
        {
        }

        internal static void Keep(string name, JsonNode value)
        {
            lock (_kept)
            {
                _kept[name] = value?.DeepClone();
            }
        }

        /// <summary>
        /// Returns a copy of the value kept under name, or null when nothing is kept.
        /// </summary>
        internal static JsonNode Kept(string name)
        {
            lock (_kept)
            {
                return _kept.TryGetValue(name, out JsonNode value) ? value?.DeepClone() : null;
            }
        }

        /// <summary>
        /// Nothing is contacted; the address is only kept, and an empty one clears the server.
        /// </summary>
        public static void SetServerConfig(string ip, int port, int rdvPort)
        {
            Keep("general/server_ip", ip);
            Keep("general/server_port", port);
            Keep("general/server_rdv_port", rdvPort);
        }

        public static void SetServerConfig(string id, string key)
        {
            Keep("general/server_id", id);
            Keep("general/server_key", key);
            Keep("general/server_ip", ValidateServerConfig(id, key));
        }

        /// <summary>
        /// Any id and key that the program lets through resolve to 127.0.0.1, this machine;
        /// nothing connects to it.
        /// </summary>
        public static string ValidateServerConfig(string id, string key)
        {
            return "127.0.0.1";
        }

        public static void SetSystemConfig(string json)
        {
            Keep("general/system_config", json);
        }

        /// <summary>
        /// The stand-in holds no settings from earlier versions.
        /// </summary>
        public string LoadSystemSettings(string key)
        {
            return "";
        }

        /// <summary>
        /// It stands in for the licence server too, which grants no product key to anyone.
        /// </summary>
        public string LoadProductKey(string email)
        {
            return "";
        }
    }
}
