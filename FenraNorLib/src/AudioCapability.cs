namespace FenraNorLib
{
    /// <summary>
    /// An audio capability pairs with another audio capability; the link has no direction.
    /// Volumes and quality stay null while the device does not report them.
    /// </summary>
    public class AudioCapability : Capability
    {
        public int? Quality { get; set; }

        public bool IsPassthrough { get; set; }

        public int? MonVol { get; set; }

        public int? PlayVol { get; set; }

        public int? CapVol { get; set; }

        /// <summary>
        /// The device's audio devices as "DS_enabled!name!direction!field_..._DE".
        /// </summary>
        public string DevList { get; set; }

        public AudioCapability()
        {
            CompatibleCapability = "AudioCapability";
            OrderedConnection = new NSOrderedConnection(NSConnectionType.Audio, NSConnectionOrder.NONE);
        }
    }
}
