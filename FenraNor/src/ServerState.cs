namespace FenraNor
{
    /// <summary>
    /// Values for MainWindow.ServerState: 0 shows the server icon off, 1 flashing and 2 steady.
    /// MainWindow.ServerConnectionState names the same values.
    /// </summary>
    public abstract class ServerState
    {
        public const int NotReady = 0;
        public const int Disconnected = NotReady;
        public const int Connecting = 1;
        public const int Loading = 2;
    }
}
