using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace FenraNor
{
    /// <summary>
    /// Class used to store Server Messages data
    /// </summary>
    public class ServerMessage
    {
        /// <summary>
        /// The short JSON names are the wire format; renaming a property here leaves the name sent
        /// and read unchanged.
        /// </summary>
        [JsonPropertyName("t")]
        public string Type { get; set; }
        [JsonPropertyName("act")]
        public string Action { get; set; }
        [JsonPropertyName("resp")]
        public JsonObject ResponseResult { get; set; }
        [JsonPropertyName("rqst")]
        public JsonObject RequestParams { get; set; }
        /// <summary>
        /// Any of these members may be absent from a message and then stay null after
        /// deserializing.
        /// </summary>
        [JsonPropertyName("uuid")]
        public List<string> Uuids { get; set; }
        [JsonPropertyName("err")]
        public string Error { get; set; }
        [JsonPropertyName("payload")]
        public JsonObject Payload { get; set; }
        /// <summary>
        /// 1 marks a reply the pages act on.
        /// </summary>
        [JsonPropertyName("reply")]
        public int Reply { get; set; }
        /// <summary>
        /// The sender's serial. Its JSON name differs from "uuid" (Uuids) even ignoring case, so
        /// case-insensitive reading still works.
        /// </summary>
        [JsonPropertyName("src_uuid")]
        public string Uuid { get; set; }
    }
}
