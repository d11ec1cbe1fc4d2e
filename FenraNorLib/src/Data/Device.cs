namespace FenraNorLib.Data
{
    /// <summary>
    /// One device of the server's device list, as MidaBexDevice.Modify and CreateDeviceFactory
    /// read it. Type holds the type id as text.
    /// </summary>
    public class Device
    {
        public string Name { get; set; } = "";
        public string Serial { get; set; } = "";
        public string Type { get; set; } = "";
        public string Version { get; set; } = "";
        public bool IsOnline { get; set; }
        public int ConnectionsCount { get; set; }
    }
}
