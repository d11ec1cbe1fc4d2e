using System.Collections.Generic;
using System.Linq;

namespace FenraNorLib
{
    /// <summary>
    /// Which links two devices may make, from their capabilities: a capability pairs with the one
    /// its CompatibleCapability names (decode with encode, audio with audio, data with data), the
    /// link takes the type of its OrderedConnection, and a capability marked FIRST puts its device
    /// in the first place. A link is offered only while the pair is not linked by it already and
    /// each device has fewer links of that type, in that place, than its capability's MaxConn (1
    /// when unset).
    /// </summary>
    public static class ConnectionRuleManager
    {
        /// <summary>
        /// The links device1 and device2 may make, given the links each already has. Forward puts
        /// device1 first, Reverse device2, None keeps the pair's order. A device never links to
        /// itself, and a device without settings links to nothing.
        /// </summary>
        public static List<NSOrderedConnection> CanConnectOrdered(MidaBexDevice device1, List<NSConnection> connections1, MidaBexDevice device2, List<NSConnection> connections2)
        {
            List<NSOrderedConnection> result = new List<NSOrderedConnection>();

            if (device1 == null || device2 == null || device1.Serial == device2.Serial || device1.Settings == null || device2.Settings == null)
                return result;

            foreach (Capability cap1 in device1.Settings.GetCapabilities())
            {
                if (cap1 == null)
                    continue;

                foreach (Capability cap2 in device2.Settings.GetCapabilities())
                {
                    if (cap2 == null || cap1.CompatibleCapability != cap2.GetType().Name)
                        continue;

                    NSConnectionType type = cap1.OrderedConnection.Type;
                    NSConnectionOrder order = NSConnectionOrder.None;
                    if (cap1.OrderedConnection.Order == NSConnectionOrder.FIRST)
                        order = NSConnectionOrder.Forward;
                    else if (cap2.OrderedConnection.Order == NSConnectionOrder.FIRST)
                        order = NSConnectionOrder.Reverse;

                    if (result.Any(c => c.Type == type && c.Order == order))
                        continue;

                    // Place 1 is Device1 of a connection, place 2 is Device2, 0 is either.
                    int place1 = (order == NSConnectionOrder.Forward) ? 1 : (order == NSConnectionOrder.Reverse) ? 2 : 0;
                    int place2 = (place1 == 0) ? 0 : 3 - place1;

                    if (IsLinked(connections1, device1, place1, device2, type) || IsLinked(connections2, device1, place1, device2, type))
                        continue;

                    if (!HasRoom(cap1, connections1, device1, place1, type) || !HasRoom(cap2, connections2, device2, place2, type))
                        continue;

                    result.Add(new NSOrderedConnection(type, order));
                }
            }

            return result;
        }

        /// <summary>
        /// The types of the links CanConnectOrdered allows, each once.
        /// </summary>
        public static List<NSConnectionType> CanConnect(MidaBexDevice device1, List<NSConnection> connections1, MidaBexDevice device2, List<NSConnection> connections2)
        {
            return CanConnectOrdered(device1, connections1, device2, connections2).Select(c => c.Type).Distinct().ToList();
        }

        private static bool IsLinked(List<NSConnection> connections, MidaBexDevice device1, int place1, MidaBexDevice device2, NSConnectionType type)
        {
            return connections.Any(c => c.Type == type &&
                ((place1 != 2 && IsSame(c.Device1, device1) && IsSame(c.Device2, device2)) ||
                 (place1 != 1 && IsSame(c.Device1, device2) && IsSame(c.Device2, device1))));
        }

        private static bool HasRoom(Capability capability, List<NSConnection> connections, MidaBexDevice device, int place, NSConnectionType type)
        {
            int count = connections.Count(c => c.Type == type &&
                ((place != 2 && IsSame(c.Device1, device)) || (place != 1 && IsSame(c.Device2, device))));

            return count < (capability.MaxConn ?? 1);
        }

        private static bool IsSame(MidaBexDevice a, MidaBexDevice b)
        {
            return a != null && b != null && a.Serial == b.Serial;
        }
    }
}
