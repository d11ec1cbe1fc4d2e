using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FenraNorLib
{
    public class EncodeCapability : Capability
    {
        /// <summary>
        /// The inputs being encoded, null while the device reports none.
        /// </summary>
        public List<EncodeInput> Selected { get; set; }

        /// <summary>
        /// Sources the device offers, hardware ones as "Hardware: x".
        /// </summary>
        public List<string> Available { get; set; } = new List<string>();

        /// <summary>
        /// Pro mode, OSD, fixed bitrate and auto mode stay null while the device does not report
        /// them, and the settings view then sends nothing for them.
        /// </summary>
        public bool? IsProModeOn { get; set; }

        [JsonPropertyName("osd")]
        public bool? IsOsdOn { get; set; }

        public int? FixedBitrate { get; set; }

        public bool? IsAutoModeOn { get; set; }

        /// <summary>
        /// An encode capability pairs with a decode capability, which takes the first place of the
        /// video connection.
        /// </summary>
        public EncodeCapability()
        {
            CompatibleCapability = "DecodeCapability";
            OrderedConnection = new NSOrderedConnection(NSConnectionType.VIDEO, NSConnectionOrder.NONE);
        }
    }
}
