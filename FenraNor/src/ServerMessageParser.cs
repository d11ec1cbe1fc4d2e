using FenraNor.Windows;
using FenraNorLib;
using FenraNorLib.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace FenraNor
{
    /// <summary>
    /// Handles server replies. The return value tells the caller whether the message was handled
    /// here.
    /// </summary>
    public class ServerMessageParser
    {
        private static GenericPopup _serverVersionPopup;
        private static GenericPopup _serverConnectionErrorPopup;

        /// <summary>
        /// Returns false for a null payload, an action other than "inf", a reply that fails to
        /// parse, or a compatible server. Any other "inf" counts as handled.
        /// </summary>
        public static bool ProcessServer(ServerMessage message)
        {
            JsonObject payload = message.Payload;
            if (payload == null) return false;

            switch (message.Action)
            {
                case "inf":
                    if (payload["v"] != null)
                    {
                        // Case-insensitive matching lets lower-case payload keys bind to the
                        // model's properties.
                        JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        ServerInfoModel info = JsonSerializer.Deserialize<ServerInfoModel>(payload, options);

                        if (info == null) return false;

                        bool compatible = info.IsGreaterVersion(ServerConfig.MinimumServerVersion);
                        if (compatible == true) return false;


                        // Only one version warning at a time. A further "inf" that arrives while
                        // the modal dialog is open is reported as handled without a second popup.
                        if (_serverVersionPopup != null) return true;
                        _serverVersionPopup = new GenericPopup(GenericPopup.PopupType.OKAY)
                        {
                            Question = "Server Update Required",
                            Message = "This application requires a newer version of the Drarario X server. \n\nPlease contact your system administrator and request an update to version " + ServerConfig.MinimumServerVersion + " or later.",
                            Owner = MainWindow.Instance,
                            Topmost = true
                        };
                        _serverVersionPopup.ShowDialog();

                        // Cleared once the dialog closes, so a later incompatible reply can warn
                        // again.
                        _serverVersionPopup = null;
                    }
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// The reply to dev/qry_list: payload "devices" holds the group's devices in the fields of
        /// FenraNorLib.Data.Device. A listed device takes the new values (MidaBexDevice.Modify). A
        /// new device, or one whose type changed, is built by MidaBexDevice.CreateDeviceFactory and
        /// takes the old one's place at the end of the list. Returns the devices built.
        /// </summary>
        public static List<MidaBexDevice> ProcessDeviceList(JsonObject payload)
        {
            List<MidaBexDevice> built = new List<MidaBexDevice>();
            List<Device> devices = payload["devices"]?.Deserialize<List<Device>>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (devices == null) return built;

            foreach (Device device in devices)
            {
                // The local device's name is the one shown and sent as this device's name.
                if (device.Serial == DataManager.Instance.Serial)
                    DataManager.Instance.DeviceName = device.Name;

                MidaBexDevice known = DataManager.Instance.GetDeviceBySerial(device.Serial);
                if (known != null && !known.Modify(device)) continue;

                MidaBexDevice created = MidaBexDevice.CreateDeviceFactory(device, "");
                if (created == null) continue;

                DataManager.Instance.DeviceList.Remove(known);
                DataManager.Instance.DeviceList.Add(created);
                built.Add(created);
            }
            return built;
        }

        /// <summary>
        /// The reply to conn/qry_list: payload "connections" lists every link as {"src", "dst",
        /// "type"}, with the serials and the wire code of AICC (0 video, 1 audio, 2 data). The list
        /// replaces DataManager.ConnectionsList, links to unknown devices are skipped, and each
        /// device's ListDevices is rebuilt from it. Returns the links of this device as the
        /// comma-separated list that IncomingCallManager.ProcessIncomingConnections reads: the ids
        /// between a leading "conn" and a trailing "qry_list".
        /// </summary>
        public static string ProcessConnectionsList(JsonObject payload)
        {
            DataManager data = DataManager.Instance;
            data.ConnectionsList.Clear();
            foreach (MidaBexDevice device in data.DeviceList)
                device.ListDevices.Clear();

            List<string> ids = new List<string>();
            foreach (JsonNode link in payload["connections"] as JsonArray ?? new JsonArray())
            {
                MidaBexDevice from = data.GetDeviceBySerial(link?["src"]?.ToString());
                MidaBexDevice to = data.GetDeviceBySerial(link?["dst"]?.ToString());
                NSConnectionType type = (link?["type"]?.ToString()) switch
                {
                    "0" => NSConnectionType.Video,
                    "1" => NSConnectionType.Audio,
                    "2" => NSConnectionType.Data,
                    _ => NSConnectionType.NONE
                };
                if (from == null || to == null || type == NSConnectionType.NONE) continue;

                NSConnection connection = NSConnectionFactory.CreateConnection(type, from, to);
                data.ConnectionsList.Add(connection);
                from.AddToDeviceList(to);
                to.AddToDeviceList(from);
                if (from.Serial == data.Serial || to.Serial == data.Serial)
                    ids.Add(connection.ConnectionString);
            }

            foreach (MidaBexDevice device in data.DeviceList)
                device.RefreshStatus();

            return string.Join(",", ids.Prepend("conn").Append("qry_list"));
        }

        /// <summary>
        /// The reply to server/request_device_info: action "inf" of type "dev" from the device
        /// whose serial is Uuid. Payload "status" is the device's comma-separated status line,
        /// "json" its optional JSON settings; both go to MidaBexDevice.UpdateSettings. Returns the
        /// device, or null when it is unknown or sent no status.
        /// </summary>
        public static MidaBexDevice ProcessDeviceInfo(ServerMessage message)
        {
            MidaBexDevice device = DataManager.Instance.GetDeviceBySerial(message.Uuid);
            string status = message.Payload?["status"]?.ToString();
            if (device == null || string.IsNullOrEmpty(status)) return null;

            device.UpdateSettings(status.Split(','), message.Payload["json"] as JsonObject);
            return device;
        }

        /// <summary>
        /// The reply to dev/qry_ip: payload "devices" lists {"serial", "ip"}; each known device
        /// takes its address, which the device list shows.
        /// </summary>
        public static void ProcessDeviceIps(JsonObject payload)
        {
            foreach (JsonNode entry in payload["devices"] as JsonArray ?? new JsonArray())
            {
                MidaBexDevice device = DataManager.Instance.GetDeviceBySerial(entry?["serial"]?.ToString());
                if (device != null)
                    device.Ip = entry["ip"]?.ToString() ?? "";
            }
        }

        /// <summary>
        /// Returns false when the error is already showing, and true after the user dismisses it.
        /// </summary>
        public static bool ShowServerConnectionError()
        {
            if (_serverConnectionErrorPopup != null)
            {
                return false;
            }

            _serverConnectionErrorPopup = new GenericPopup(GenericPopup.PopupType.OKAY)
            {
                Question = "Error Occurred",
                Message = "Connection to server failed."
            };
            _serverConnectionErrorPopup.ShowDialog();
            _serverConnectionErrorPopup = null;
            return true;
        }

        /// <summary>
        /// Closing the dialog ends the blocking ShowDialog in ShowServerConnectionError. The field
        /// is cleared so the next error can be shown.
        /// </summary>
        public static void CancelServerConnectionError()
        {
            if (_serverConnectionErrorPopup != null)
            {
                _serverConnectionErrorPopup.Close();
                _serverConnectionErrorPopup = null;
            }
        }
    }
}
