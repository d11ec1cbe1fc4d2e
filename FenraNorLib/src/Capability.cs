/*
 * Holds the state shared by every device capability: an optional connection limit that is
 * serialized to XML, and JSON modules, a compatible capability name, a connection ordering and
 * live in/out bitrates, none of which are written to XML.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Serialization;

namespace FenraNorLib
{
    public class Capability
    {
        public int? MaxConn { get; set; }

        // Dictionary<key, modulestring>.
        [XmlIgnore]
        public Dictionary<string, JsonObject> Modules { get; set; } = null;

        /// <summary>
        /// The protected setter means only subclasses choose the partner name, as
        /// DecodeCapability's constructor does.
        /// </summary>
        [XmlIgnore]
        public string CompatibleCapability { get; protected set; } = "";

        [XmlIgnore]
        public NSOrderedConnection OrderedConnection { get; protected set; } = new NSOrderedConnection(NSConnectionType.NONE, NSConnectionOrder.NONE);

        [XmlIgnore]
        public int BitrateIn { get; set; } = 0;

        [XmlIgnore]
        public int BitrateOut { get; set; } = 0;
    }
}
