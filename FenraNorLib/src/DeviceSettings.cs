/*
 * Groups a device's video mode with its four optional capabilities and exposes the fixed list of
 * allowed latency values.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FenraNorLib
{
    public class DeviceSettings
    {
        public VideoMode Mode { get; set; }
        public AudioCapability Audio { get; set; }
        public DataCapability Data { get; set; }
        public DecodeCapability Decode { get; set; }
        public EncodeCapability Encode { get; set; }

        [XmlIgnore]
        public static readonly int[] Allowed_Latencies = new int[] { 20, 50, 100, 250, 500, 750, 1000, 1500, 2000, 3000, 4000, 5000, 6000, 7000, 8000, 9000, 10000 };

        /// <summary>
        /// The order is fixed as decode, encode, audio, data, and callers index it by position.
        /// Slots may be null.
        /// </summary>
        public List<Capability> GetCapabilities()
        {
            return new List<Capability>() { Decode, Encode, Audio, Data };
        }
    }
}
