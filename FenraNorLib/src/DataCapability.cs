namespace FenraNorLib
{
    /// <summary>
    /// A data capability pairs with another data capability; the link has no direction. Json holds
    /// the device's data settings when it reports them as JSON, and stays null otherwise.
    /// </summary>
    public class DataCapability : Capability
    {
        public string Json { get; set; }

        /// <summary>
        /// An IPv4 address for a network endpoint, otherwise the name of a serial port.
        /// </summary>
        public string Endpoint { get; set; } = "";

        public int SerialPortBaud { get; set; }

        public int EndpointPort { get; set; }

        public int Latency { get; set; }

        public int FecLevel { get; set; }

        public string Status { get; set; } = "";

        public DataCapability()
        {
            CompatibleCapability = "DataCapability";
            OrderedConnection = new NSOrderedConnection(NSConnectionType.Data, NSConnectionOrder.NONE);
        }
    }
}
