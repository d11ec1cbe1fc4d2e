/*
 * Decode-side capability that adds latency, bitrate, mode, output lists and live fields to
 * Capability. Its constructor pairs it with the encode capability and marks it first in video
 * connection order.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FenraNorLib
{
    public class DecodeCapability : Capability
    {
        public int Latency { get; set; } = 20;
        public int Bitrate { get; set; } = 32;
        public int OutMode { get; set; } = -1;

        public int InMode { get; set; }

        public List<string> UdpDataOutputs { get; set; }
        public List<string> RtpVideoOutputs { get; set; }

        public static readonly int MAX_UDP_OUTPUT_COUNT = 4;

        /// <summary>
        /// System.Text.Json reads and writes this under the name "osd".
        /// </summary>
        [JsonPropertyName("osd")]
        public bool? IsOsdOn { get; set; }

        public bool? Live { get; set; }

        public int? LiveState { get; set; }

        public int ShareMaxConn { get; set; }

        public DecodeCapability()
        {
            CompatibleCapability = "EncodeCapability";
            OrderedConnection = new NSOrderedConnection(NSConnectionType.VIDEO, NSConnectionOrder.FIRST);
        }
    }
}
