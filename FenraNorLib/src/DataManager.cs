using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace FenraNorLib
{
    /// <summary>
    /// The one store of the devices of the signed-in group and of the connections between them,
    /// with this machine's own serial and name.
    /// </summary>
    public class DataManager
    {
        public static DataManager Instance { get; } = new DataManager();

        /// <summary>
        /// Serial of this machine's device, set when its software key is granted.
        /// </summary>
        public string Serial { get; set; } = "";

        public string DeviceName { get; set; } = "";

        public string GroupName { get; set; } = "";

        public string GroupKey { get; set; } = "";

        public ObservableCollection<MidaBexDevice> DeviceList { get; } = new ObservableCollection<MidaBexDevice>();

        public ObservableCollection<NSConnection> ConnectionsList { get; } = new ObservableCollection<NSConnection>();

        private DataManager()
        {
        }

        public MidaBexDevice GetThisDevice()
        {
            return GetDeviceBySerial(Serial);
        }

        /// <summary>
        /// Null when no listed device has that serial.
        /// </summary>
        public MidaBexDevice GetDeviceBySerial(string serial)
        {
            return DeviceList.FirstOrDefault(device => device.Serial == serial);
        }

        /// <summary>
        /// Clears the device list and the connections between its devices.
        /// </summary>
        public void ClearDeviceList()
        {
            ConnectionsList.Clear();
            DeviceList.Clear();
        }

        /// <summary>
        /// A new list of the connections that have the device at either end; callers may add to it
        /// without changing ConnectionsList.
        /// </summary>
        public List<NSConnection> GetConnectionsFor(MidaBexDevice device)
        {
            return ConnectionsList.Where(c => IsSame(c.Device1, device) || IsSame(c.Device2, device)).ToList();
        }

        /// <summary>
        /// The devices at the other end of the device's connections, each once. A null device has
        /// none.
        /// </summary>
        public List<MidaBexDevice> GetAllConnections(MidaBexDevice device)
        {
            List<MidaBexDevice> result = new List<MidaBexDevice>();
            foreach (NSConnection connection in GetConnectionsFor(device))
            {
                MidaBexDevice other = IsSame(connection.Device1, device) ? connection.Device2 : connection.Device1;
                if (other != null && !result.Contains(other))
                    result.Add(other);
            }
            return result;
        }

        /// <summary>
        /// The types of the connections between the two devices, in either order, each once.
        /// </summary>
        public List<NSConnectionType> GetConnectedTypes(MidaBexDevice device1, MidaBexDevice device2)
        {
            return ConnectionsList
                .Where(c => (IsSame(c.Device1, device1) && IsSame(c.Device2, device2)) || (IsSame(c.Device1, device2) && IsSame(c.Device2, device1)))
                .Select(c => c.Type)
                .Distinct()
                .ToList();
        }

        private static bool IsSame(MidaBexDevice a, MidaBexDevice b)
        {
            return a != null && b != null && a.Serial == b.Serial;
        }
    }
}
