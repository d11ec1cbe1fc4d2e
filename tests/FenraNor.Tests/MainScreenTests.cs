/*
 * Feeds JSON server replies to ServerMessageParser and checks what lands in the shared
 * DataManager. ProcessDeviceList builds, reuses or replaces devices. ProcessConnectionsList
 * rebuilds the links and returns a summary string of this device's links. ProcessDeviceInfo routes
 * a status report to its sender, and ProcessDeviceIps sets addresses. Each test processes a device
 * list first, since the other replies act only on devices already known by serial. xUnit makes a
 * new instance for each test and calls Dispose after it, clearing devices, connections, Serial and
 * DeviceName so no test sees another's state.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using FenraNorLib;
using Xunit;

namespace FenraNor.Tests
{
    /// <summary>
    /// The WPF-free cores of the main screen: the server's device, connection, device-info and
    /// address replies read into DataManager by ServerMessageParser, as VideoFeedPage hands them
    /// on.
    /// DataManager is one instance for the whole process, so these tests share its collection and
    /// empty it again.
    /// </summary>
    [Collection("DataManager")]
    public class MainScreenTests : IDisposable
    {
        /// <summary>
        /// The process-wide instance, used directly by every test here.
        /// </summary>
        private readonly DataManager _data = DataManager.Instance;

        public void Dispose()
        {
            _data.ClearDeviceList();
            _data.Serial = "";
            _data.DeviceName = "";
        }

        private static JsonObject DeviceList(params (string Name, string Serial, string Type, int Connections)[] devices)
        {
            JsonArray list = new JsonArray();
            foreach (var device in devices)
                list.Add(new JsonObject { ["name"] = device.Name, ["serial"] = device.Serial, ["type"] = device.Type, ["version"] = "1.0.0", ["isOnline"] = true, ["connectionsCount"] = device.Connections });
            return new JsonObject { ["devices"] = list };
        }

        private static JsonObject Links(params (string From, string To, int Type)[] links)
        {
            JsonArray list = new JsonArray();
            foreach (var link in links)
                list.Add(new JsonObject { ["src"] = link.From, ["dst"] = link.To, ["type"] = link.Type });
            return new JsonObject { ["connections"] = list };
        }

        [Fact]
        public void DeviceListReplyBuildsEachDeviceByItsTypeAndNamesThisDevice()
        {
            // Set first, so the parser recognises S1 as this device and copies its name into
            // DeviceName.
            _data.Serial = "S1";

            // Returns only the devices newly built by this reply.
            var built = ServerMessageParser.ProcessDeviceList(DeviceList(("Desk", "S1", "5", 0), ("Cam", "E1", "2", 1), ("Odd", "X1", "7", 0)));

            // An unknown type id builds nothing; a device reporting connections is active.
            Assert.Equal(_data.DeviceList, built);
            Assert.IsType<DDesktop>(_data.GetDeviceBySerial("S1"));
            Assert.IsType<Encoder>(_data.GetDeviceBySerial("E1"));
            // S1 reports 0 connections and stays Online, while E1 reports one and is Active.
            Assert.Equal(("Online", "Active"), (_data.GetDeviceBySerial("S1").Status, _data.GetDeviceBySerial("E1").Status));
            Assert.Equal("Desk", _data.DeviceName);
        }

        [Fact]
        public void KnownDeviceKeepsItsObjectUnlessItsTypeChanges()
        {
            ServerMessageParser.ProcessDeviceList(DeviceList(("Cam", "E1", "2", 0)));
            MidaBexDevice camera = _data.GetDeviceBySerial("E1");
            // IsFavourite is never sent by the server, so it survives only if the same object is
            // kept.
            camera.IsFavourite = true;

            // Same serial and type: the name changes in place and nothing new is built, so the
            // result is empty.
            Assert.Empty(ServerMessageParser.ProcessDeviceList(DeviceList(("Front", "E1", "2", 0))));
            Assert.Same(camera, _data.GetDeviceBySerial("E1"));
            Assert.Equal("Front", camera.Name);
            Assert.True(camera.IsFavourite);

            // A different type id for E1 replaces it with a Decoder instead of adding a second
            // device.
            ServerMessageParser.ProcessDeviceList(DeviceList(("Front", "E1", "1", 0)));
            Assert.IsType<Decoder>(Assert.Single(_data.DeviceList));
        }

        [Fact]
        public void MissingOrEmptyDeviceListChangesNothing()
        {
            ServerMessageParser.ProcessDeviceList(DeviceList(("Cam", "E1", "2", 0)));

            // A reply without "devices" or with an empty array builds nothing and removes nothing.
            Assert.Empty(ServerMessageParser.ProcessDeviceList(new JsonObject()));
            Assert.Empty(ServerMessageParser.ProcessDeviceList(DeviceList()));
            Assert.Single(_data.DeviceList);
        }

        [Fact]
        public void ConnectionsReplyJoinsDevicesAndListsThisDevicesLinks()
        {
            _data.Serial = "S1";
            ServerMessageParser.ProcessDeviceList(DeviceList(("Desk", "S1", "5", 0), ("Cam", "E1", "2", 0), ("Screen", "D1", "1", 0)));
            MidaBexDevice desk = _data.GetDeviceBySerial("S1");
            MidaBexDevice camera = _data.GetDeviceBySerial("E1");

            // Links to an unknown device or with an unknown wire code are skipped.
            string incoming = ServerMessageParser.ProcessConnectionsList(Links(("E1", "S1", 0), ("S1", "E1", 1), ("E1", "D1", 2), ("E1", "ZZ", 0), ("E1", "D1", 7)));

            // The summary starts with "conn", lists this device's links as source:destination in
            // the order received, and ends with "qry_list". The E1 to D1 link does not involve S1
            // and is left out.
            Assert.Equal("conn,E1:S1,S1:E1,qry_list", incoming);
            Assert.Equal(new[] { NSConnectionType.Video, NSConnectionType.Audio, NSConnectionType.Data }, _data.ConnectionsList.Select(c => c.Type));
            // E1 appears once for the desk, though linked to it twice.
            Assert.Equal(new[] { camera }, _data.GetAllConnections(desk));
            Assert.Equal("Active", desk.Status);

            // The next list replaces this one: the call is over.
            Assert.Equal("conn,qry_list", ServerMessageParser.ProcessConnectionsList(Links()));
            Assert.Empty(_data.ConnectionsList);
            Assert.Empty(camera.ListDevices);
            Assert.Equal("Online", desk.Status);
        }

        [Fact]
        public void OwnAudioLinkMarksOnlyItsDevice()
        {
            // As CSEngine records the links this device makes.
            var calls = new IncomingCallManager();
            // The second argument marks whether the link this device made was audio.
            calls.AddToMyConnections("E1", false);
            calls.AddToMyConnections("N1", true);

            Assert.True(calls.HasThisDeviceCreatedAudioConnection("N1"));
            Assert.False(calls.HasThisDeviceCreatedAudioConnection("E1"));
        }

        [Fact]
        public void DeviceInfoReplyUpdatesOnlyTheSendingDevice()
        {
            ServerMessageParser.ProcessDeviceList(DeviceList(("Link", "N1", "9", 0)));
            // The payload's "status" is one comma-joined DAT report, and Uuid names the device
            // that sent it.
            var status = new ServerMessage { Type = "dev", Action = "inf", Uuid = "N1", Payload = new JsonObject { ["status"] = "DAT,1.0.0,/dev/ttyS0,9600,,80,2,OK,100 200" } };

            // The parser returns the known device it applied the report to.
            MidaBexDevice device = ServerMessageParser.ProcessDeviceInfo(status);

            Assert.Same(_data.GetDeviceBySerial("N1"), device);
            Assert.Equal(("/dev/ttyS0", 9600, 100), (device.Settings.Data.Endpoint, device.Settings.Data.SerialPortBaud, device.Settings.Data.BitrateIn));

            // An unknown sender, or a payload without "status", gives null.
            status.Uuid = "XX";
            Assert.Null(ServerMessageParser.ProcessDeviceInfo(status));
            status.Uuid = "N1";
            status.Payload = new JsonObject();
            Assert.Null(ServerMessageParser.ProcessDeviceInfo(status));
        }

        [Fact]
        public void DeviceIpsReplyGivesEachKnownDeviceItsAddress()
        {
            ServerMessageParser.ProcessDeviceList(DeviceList(("Cam", "E1", "2", 0), ("Screen", "D1", "1", 0)));

            // ZZ is not in the device list and is skipped.
            ServerMessageParser.ProcessDeviceIps(new JsonObject { ["devices"] = new JsonArray(new JsonObject { ["serial"] = "E1", ["ip"] = "192.0.2.5" }, new JsonObject { ["serial"] = "ZZ", ["ip"] = "192.0.2.9" }) });

            // D1 is missing from the reply and keeps a null Ip.
            Assert.Equal(("192.0.2.5", null), (_data.GetDeviceBySerial("E1").Ip, _data.GetDeviceBySerial("D1").Ip));
        }
    }
}
