using System;

namespace FenraNor
{
    /// <summary>
    /// One saved server in ServerConfig.Servers, written to the config file with it. Id and Key
    /// are what the engine connects with; Ip is the address validation returned; Name is shown in
    /// the server list.
    /// </summary>
    [Serializable]
    public class ServerModel
    {
        public string Id { get; set; } = "";
        public string Key { get; set; } = "";
        public string Ip { get; set; } = "";
        public string Name { get; set; } = "";
    }
}
