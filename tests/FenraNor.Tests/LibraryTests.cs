/*
 * Exercises the FenraNorLib device models and helpers. It covers device-list rows turned into
 * typed devices by MidaBexDevice.CreateDeviceFactory, and status reports of comma-split tokens,
 * sometimes with a JSON object, applied through UpdateSettings. It also covers the skip counter
 * that holds a report back after a command, the recent-calls list with an XML round trip of the
 * saved device list, the server version gate, the link rules between device kinds, and DataManager
 * lookups. Each status test builds a device with Create or a bare constructor, feeds it one report
 * and reads Settings back. The DataManager test shares the "DataManager" collection so xUnit never
 * runs it alongside other tests that fill the singleton.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using FenraNorLib;
using FenraNorLib.Data;
using Xunit;

namespace FenraNor.Tests
{
    /// <summary>
    /// Device status reports parsed into the device models, as the server's device list and
    /// status messages reach them.
    /// </summary>
    public class LibraryStatusTests
    {
        // Device list row: name, serial, type id, -, online flag, version, -, connection count.
        private static MidaBexDevice Create(string serial, string typeId, string version = "1.0.0")
        {
            // The row names the device "Dev " plus its serial, sets the online flag to "1" and the
            // connection count to "0", so a created device starts Online. A "0" flag reads as
            // Offline, as the Modify test shows. An unknown type id gives null.
            return MidaBexDevice.CreateDeviceFactory(new[] { "Dev " + serial, serial, typeId, "", "1", version, "", "0" }, "");
        }

        [Fact]
        public void EncoderStatusGivesInputsBitratesAndModes()
        {
            // Type id "2" builds an Encoder, and Assert.IsType also fails the test if the factory
            // returned null.
            var encoder = Assert.IsType<Encoder>(Create("E1", "2", "4.2.130"));

            // Backtick separates entries inside a token. The available token's "none" entry does
            // not appear in Available, and "D_HW2" is shown as "Hardware: 2". The space-separated
            // "1200 800" token supplies the in and out bitrates.
            encoder.UpdateSettings(new[] { "SAN", "4.2.130", "", "1", "2", "HDMI1`D_HW2`none", "HDMI1`D_HW2",
                "30", "15", "25", "13", "", "", "", "", "1000", "1200 800", "1", "0", "1" }, null);

            EncodeCapability encode = encoder.Settings.Encode;
            Assert.Equal("Online", encoder.Status);
            Assert.Equal(new[] { "HDMI1", "Hardware: 2" }, encode.Selected.Select(i => i.Name));
            Assert.Equal(new[] { "HDMI1", "Hardware: 2" }, encode.Available);
            Assert.Equal(new[] { 30, 25 }, encode.Selected.Select(i => i.Framerate));
            Assert.Equal(new[] { 1080, 480 }, encode.Selected.Select(i => i.Resolution));
            // AspectRatio is nullable, so the expected values are typed int? for the sequence
            // comparison to match.
            Assert.Equal(new int?[] { 1, 0 }, encode.Selected.Select(i => i.AspectRatio));
            Assert.Equal((1200, 800), (encode.BitrateIn, encode.BitrateOut));
            Assert.True(encode.IsProModeOn);
            Assert.False(encode.IsOsdOn);
            Assert.Equal(1, encode.FixedBitrate);
            Assert.Equal(1, encode.MaxConn);

            // A major version of 2 or more reads the fields whatever the third part; a report
            // may end at the bitrates.
            var shorter = Assert.IsType<Encoder>(Create("E3", "2", "4.2.5"));
            // This report has 17 tokens and ends at the bitrate pair, where the full report above
            // has 20.
            shorter.UpdateSettings(new[] { "SAN", "4.2.5", "", "1", "1", "HDMI1", "HDMI1", "30", "15",
                "", "", "", "", "", "", "1000", "1200 800" }, null);
            Assert.Equal((1200, 800), (shorter.Settings.Encode.BitrateIn, shorter.Settings.Encode.BitrateOut));
        }

        [Fact]
        public void EncoderJsonStatusReplacesSettings()
        {
            // A bare Encoder with no device-list row, so everything checked below comes from the
            // JSON payload alone.
            var encoder = new Encoder { Serial = "E2" };

            // With the "SANJ" tag the JSON object's "encode" section fills Settings.Encode. The
            // extra "csv" field is not checked here.
            encoder.UpdateSettings(new[] { "SANJ", "4.2.130" }, JsonNode.Parse(
                "{\"encode\":{\"selected\":[{\"name\":\"HDMI1\",\"framerate\":25}],\"available\":[\"HDMI1\"],\"osd\":true,\"maxConn\":2},\"csv\":\"x\"}").AsObject());

            // With one input in the payload, AllowedInput is 1.
            Assert.Equal(1, encoder.AllowedInput);
            Assert.True(encoder.Settings.Encode.IsOsdOn);
            Assert.Equal(2, encoder.Settings.Encode.MaxConn);
            Assert.Equal(25, encoder.Settings.Encode.Selected[0].Framerate);
            // AvailableInput is built from the payload, and its HDMI1 entry is marked as hardware.
            Assert.True(encoder.AvailableInput.Single(i => i.Address == "HDMI1").IsHardware);
        }

        [Fact]
        public void DecoderStatusGivesDecodeLimitsAndRealTimeBitrates()
        {
            // Type id "1" builds a Decoder, and its Type string reads "Decoder".
            var decoder = Assert.IsType<Decoder>(Create("D1", "1"));

            // The "RT" report carries real-time bitrates in JSON at rt.br.decode as one
            // space-separated string, so "1500 20" gives BitrateIn 1500 and BitrateOut 20.
            decoder.UpdateSettings(new[] { "RT", "2.0.0" }, JsonNode.Parse("{\"rt\":{\"br\":{\"decode\":\"1500 20\"}}}").AsObject());

            Assert.Equal("Decoder", decoder.Type);
            Assert.Equal((1500, 20), (decoder.Settings.Decode.BitrateIn, decoder.Settings.Decode.BitrateOut));
            // The report carries no connection limits, yet both limits read 1 afterwards.
            Assert.Equal(1, decoder.Settings.Decode.MaxConn);
            Assert.Equal(1, decoder.Settings.Decode.ShareMaxConn);
        }

        [Fact]
        public void HeadsetStatusGivesCameraAndAudioSettings()
        {
            // Type id "4" builds a Headset.
            var headset = Assert.IsType<Headset>(Create("H1", "4", "2.1.0"));

            // The device writes its zoom with a dot whatever this computer's decimal separator.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // A clone of the invariant culture with the decimal and group separators swapped. A
            // culture-dependent parse of a dotted number would go wrong under it, so the
            // assertions below also prove the report is read independently of culture.
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            (comma.NumberFormat.NumberDecimalSeparator, comma.NumberFormat.NumberGroupSeparator) = (",", ".");
            // CurrentCulture is per thread. The finally block restores it even when UpdateSettings
            // throws, so later tests on this thread do not run under the comma culture.
            CultureInfo.CurrentCulture = comma;
            try
            {
                headset.UpdateSettings(new[] { "SHM", "2.1.0", "", "48", "", "700", "", "25", "1", "1", "0.2", "14", "650", "3", "64", "32" }, null);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Assert.Equal(48, headset.Bitrate);
            Assert.Equal(1, headset.SelectedCamera);
            Assert.True(headset.IsTorchOn);
            // The third argument is the decimal precision of the float comparison.
            Assert.Equal(3f, headset.ZoomLevel, 3);
            EncodeInput input = Assert.Single(headset.Settings.Encode.Selected);
            // A headset exposes one selected input named "Default", whose framerate and resolution
            // come from the report.
            Assert.Equal(("Default", 25, 720), (input.Name, input.Framerate, input.Resolution));
            // Here the bitrates come from two separate tokens, 650 in and 700 out, not from a
            // space-separated pair.
            Assert.Equal((650, 700), (headset.Settings.Encode.BitrateIn, headset.Settings.Encode.BitrateOut));
            Assert.Equal(3, headset.Settings.Audio.Quality);
            Assert.Equal((64, 32), (headset.Settings.Audio.BitrateIn, headset.Settings.Audio.BitrateOut));
            Assert.Equal(1, headset.Settings.Audio.MaxConn);
        }

        [Fact]
        public void DataStatusGivesEndpointAndLink()
        {
            // Type id "9" builds an NSData link device.
            var data = Assert.IsType<NSData>(Create("N1", "9"));

            // The DAT tokens after tag and version are endpoint, baud, an empty field, latency,
            // FEC level, status text and the bitrate pair, as the assertions below read them back.
            data.UpdateSettings(new[] { "DAT", "1.0.0", "COM3", "115200", "", "250", "2", "OK", "300 200" }, null);

            DataCapability link = data.Settings.Data;
            // A serial-port endpoint leaves EndpointPort at -1.
            Assert.Equal(("COM3", 115200, -1), (link.Endpoint, link.SerialPortBaud, link.EndpointPort));
            Assert.Equal((250, 2, "OK"), (link.Latency, link.FecLevel, link.Status));
            Assert.Equal((300, 200), (link.BitrateIn, link.BitrateOut));
            // A data link's connection limit is 10.
            Assert.Equal(10, link.MaxConn);
        }

        [Fact]
        public void DataJsonSettingsTakeOnlyIntegerValues()
        {
            var data = new NSData { Serial = "N2" };

            // The "ejs_1" token with a JSON "set" object takes the integer iFec of 3. It ignores
            // iLat because its value is a string, so Latency stays 0. The raw JSON is still kept
            // in Json.
            data.UpdateSettings(new[] { "DAT", "1.0.0", "ejs_1" }, JsonNode.Parse("{\"set\":{\"iFec\":3,\"iLat\":\"x\"}}").AsObject());

            Assert.Equal(3, data.Settings.Data.FecLevel);
            Assert.Equal(0, data.Settings.Data.Latency);
            Assert.Contains("iFec", data.Settings.Data.Json);
        }

        [Fact]
        public void DeviceListRowsBuildOnlyKnownTypesAndModifyReportsTypeChange()
        {
            // Type id "7" is not a known device type, so the factory returns null.
            Assert.Null(Create("X1", "7"));
            // Type id "3" builds a Nodecom and "5" builds a DDesktop.
            Assert.IsType<Nodecom>(Create("A1", "3"));
            Assert.IsType<DDesktop>(Create("S1", "5"));

            MidaBexDevice device = Create("A2", "3");
            // A one-token row is refused: Modify returns false and the name is left as it was.
            Assert.False(device.Modify(new[] { "short" }));
            Assert.Equal("Dev A2", device.Name);

            // A full row renames the device, turns its Type to "Software" for type id 5 and to
            // Offline for flag "0". Modify returns true, reporting the type change from 3.
            Assert.True(device.Modify(new[] { "Renamed", "A2", "5", "", "0", "1.0.0", "", "0" }));
            Assert.Equal(("Renamed", "Software", "Offline"), (device.Name, device.Type, device.Status));
        }

        [Fact]
        public void CommandSkipPassesOverNextReportOfStreamingDeviceUntilReplayed()
        {
            var data = new NSData { Serial = "N3" };
            // N3 has a linked device and reports nonzero bitrates. The idle device in the next
            // test has neither, and its pending skip is not honoured.
            data.ListDevices.Add(new NSData { Serial = "N4" });
            data.UpdateSettings(new[] { "DAT", "1.0.0", "COM3", "9600", "", "250", "2", "OK", "300 200" }, null);

            // As the settings view does after sending a command.
            data.SettingsApplier.IncrementSkip();
            // The skip swallows this report, so latency stays 250 while the report is held as the
            // last settings.
            data.UpdateSettings(new[] { "DAT", "1.0.0", "COM3", "9600", "", "500", "2", "OK", "300 200" }, null);
            Assert.Equal(250, data.Settings.Data.Latency);

            // ApplyLastSettings applies the held report once and returns true. A second call has
            // nothing held and returns false.
            Assert.True(data.ApplyLastSettings());
            Assert.Equal(500, data.Settings.Data.Latency);
            Assert.False(data.ApplyLastSettings());
        }

        [Fact]
        public void IdleDeviceAppliesReportDespiteSkip()
        {
            var data = new NSData { Serial = "N5" };
            data.SettingsApplier.IncrementSkip();

            // With bitrates "0 0" and no linked devices, the report is applied even though a skip
            // is pending.
            data.UpdateSettings(new[] { "DAT", "1.0.0", "COM3", "9600", "", "500", "2", "OK", "0 0" }, null);

            Assert.Equal(500, data.Settings.Data.Latency);
        }

        [Fact]
        public void RecentCallsKeepFiveNewestFirstAndSurviveTheSavedDeviceList()
        {
            var device = new Decoder { Serial = "R1" };
            // Newest first, a to f leaves f, e, d, c, b with a dropped as the sixth. The second
            // "c" moves it to the front instead of adding a duplicate, giving c, f, e, d, b.
            foreach (string serial in new[] { "a", "b", "c", "d", "e", "f", "c" })
                device.AddToRecentCalls(serial);

            Assert.Equal(new[] { "c", "f", "e", "d", "b" }, device.GetRecentCalls());
            // Each kept call has a matching time entry.
            Assert.Equal(5, device.GetRecentCallsTime().Length);

            // As the preset loaders save and load the device list.
            var serializer = new XmlSerializer(typeof(ObservableCollection<MidaBexDevice>));
            var writer = new StringWriter();
            // One device of each of the six concrete types, so every subclass goes through the
            // serializer.
            serializer.Serialize(writer, new ObservableCollection<MidaBexDevice> { device, new Encoder(), new Headset(), new NSData(), new Nodecom(), new DDesktop() });
            // A list saved without connection limits gets their defaults once loaded.
            string saved = Regex.Replace(writer.ToString(), "<MaxConn>\\d+</MaxConn>", "");
            // The regex removed every MaxConn element, so the loaded devices start without limits.
            var loaded = (ObservableCollection<MidaBexDevice>)serializer.Deserialize(new StringReader(saved));
            // OnLoaded runs after deserializing and fills what the XML lacks, such as the
            // connection limits removed above.
            foreach (MidaBexDevice each in loaded)
                each.OnLoaded();

            Assert.IsType<Decoder>(loaded[0]);
            Assert.Equal(device.GetRecentCalls(), loaded[0].GetRecentCalls());
            Assert.IsType<DDesktop>(loaded[5]);
            // loaded[4] is the Nodecom, whose audio limit comes back as 3.
            Assert.Equal(3, loaded[4].Settings.Audio.MaxConn);
        }

        [Fact]
        public void ServerVersionGatePassesEqualOrNewerVersions()
        {
            // Case-insensitive reading, as the pages use, and the short "v" key reaches Version.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            ServerInfoModel info = JsonSerializer.Deserialize<ServerInfoModel>("{\"v\":\"1.0.54\"}", options);

            // IsGreaterVersion passes when the server's version equals or exceeds the argument.
            // Parts compare as numbers, so 1.0.54 passes 1.0.7 even though "54" sorts before "7"
            // as text, and fails 1.1.0 on the minor part.
            Assert.True(info.IsGreaterVersion("1.0.54"));
            Assert.True(info.IsGreaterVersion("1.0.7"));
            Assert.False(info.IsGreaterVersion("1.1.0"));
        }

        [Fact]
        public void VersionGateReadsMissingOrBadPartsAsZero()
        {
            // An empty version fails against 1.0.7. A lone "2" beats 1.9.9 on the major part.
            // "1.x.9" reads as 1.0.9, which is below 1.0.10 at the patch part.
            Assert.False(new ServerInfoModel { Version = "" }.IsGreaterVersion("1.0.7"));
            Assert.True(new ServerInfoModel { Version = "2" }.IsGreaterVersion("1.9.9"));
            Assert.False(new ServerInfoModel { Version = "1.x.9" }.IsGreaterVersion("1.0.10"));
        }
    }

    /// <summary>
    /// Which links two devices may make, as the canvas and the engine ask before connecting.
    /// </summary>
    public class LibraryConnectionRuleTests
    {
        /// <summary>
        /// The empty connection list for a device with no links; no test here adds to it.
        /// </summary>
        private static readonly List<NSConnection> None = new List<NSConnection>();

        private static Encoder ReportedEncoder(string serial)
        {
            // An encoder gets its encode capability from its first status report.
            var encoder = new Encoder { Serial = serial };
            // A minimal SAN report, tag and version only, is enough to give the encoder an encode
            // capability.
            encoder.UpdateSettings(new[] { "SAN", "1.0.0" }, null);
            return encoder;
        }

        [Fact]
        public void EncoderAndDecoderLinkByVideoWithTheDecoderFirst()
        {
            Encoder encoder = ReportedEncoder("E1");
            var decoder = new Decoder { Serial = "D1" };

            NSOrderedConnection link = Assert.Single(ConnectionRuleManager.CanConnectOrdered(encoder, None, decoder, None));
            // Reverse means the link runs opposite to the argument order, so the decoder, passed
            // second, comes first.
            Assert.Equal((NSConnectionType.Video, NSConnectionOrder.Reverse), (link.Type, link.Order));

            link = Assert.Single(ConnectionRuleManager.CanConnectOrdered(decoder, None, encoder, None));
            // With the decoder passed first, the same single video link is Forward.
            Assert.Equal(NSConnectionOrder.Forward, link.Order);
        }

        [Fact]
        public void DevicesWithoutCompatibleCapabilitiesAreRefused()
        {
            // An encoder and a Nodecom share no link type, two decoders have nothing to offer each
            // other, and an encoder that has never reported has no encode capability yet.
            Assert.Empty(ConnectionRuleManager.CanConnect(ReportedEncoder("E1"), None, new Nodecom { Serial = "A1" }, None));
            Assert.Empty(ConnectionRuleManager.CanConnect(new Decoder { Serial = "D1" }, None, new Decoder { Serial = "D2" }, None));
            Assert.Empty(ConnectionRuleManager.CanConnect(new Encoder { Serial = "E2" }, None, new Decoder { Serial = "D3" }, None));
        }

        [Fact]
        public void FullCapabilityOrLinkedPairIsRefused()
        {
            var decoder = new Decoder { Serial = "D1" };
            Encoder encoder = ReportedEncoder("E1");
            // The decoder already takes video from E1. A second encoder for this decoder, or a
            // second decoder for E1, is not offered.
            var taken = new List<NSConnection> { NSConnectionFactory.CreateConnection(NSConnectionType.Video, decoder, encoder) };

            Assert.Empty(ConnectionRuleManager.CanConnect(ReportedEncoder("E2"), None, decoder, taken));
            Assert.Empty(ConnectionRuleManager.CanConnect(encoder, taken, new Decoder { Serial = "D2" }, None));

            var nodecom = new Nodecom { Serial = "A1" };
            var other = new Nodecom { Serial = "A2" };
            var audio = new List<NSConnection> { NSConnectionFactory.CreateConnection(NSConnectionType.Audio, other, nodecom) };
            // An audio link already joining the same two Nodecoms refuses another, while a third
            // Nodecom is still offered audio.
            Assert.Empty(ConnectionRuleManager.CanConnect(nodecom, audio, other, audio));
            Assert.Equal(new[] { NSConnectionType.Audio }, ConnectionRuleManager.CanConnect(nodecom, audio, new Nodecom { Serial = "A3" }, None));
        }

        [Fact]
        public void DesktopsLinkVideoBothWaysAudioAndData()
        {
            var links = ConnectionRuleManager.CanConnectOrdered(new DDesktop { Serial = "S1" }, None, new DDesktop { Serial = "S2" }, None);

            // Video comes once in each order, plus audio and data with no order: four ordered
            // links in all.
            Assert.Equal(4, links.Count);
            Assert.Contains(links, l => l.Type == NSConnectionType.Video && l.Order == NSConnectionOrder.Forward);
            Assert.Contains(links, l => l.Type == NSConnectionType.Video && l.Order == NSConnectionOrder.Reverse);
            Assert.Contains(links, l => l.Type == NSConnectionType.Audio && l.Order == NSConnectionOrder.None);
            Assert.Contains(links, l => l.Type == NSConnectionType.Data && l.Order == NSConnectionOrder.None);
            // CanConnect returns types only, so the two video orders collapse into one and three
            // types remain.
            Assert.Equal(3, ConnectionRuleManager.CanConnect(new DDesktop { Serial = "S1" }, None, new DDesktop { Serial = "S2" }, None).Count);
            // The same serial on both sides counts as one device and gets no link.
            Assert.Empty(ConnectionRuleManager.CanConnect(new DDesktop { Serial = "S1" }, None, new DDesktop { Serial = "S1" }, None));
        }

        [Fact]
        public void ConnectionIdentifiersNameTheirPair()
        {
            NSConnection connection = NSConnectionFactory.CreateConnection(NSConnectionType.Video, new Decoder { Serial = "D1" }, new Encoder { Serial = "E1" });
            // The connection string gives the first device's serial, a colon, then the second's.
            Assert.Equal("D1:E1", connection.ConnectionString);
            Assert.True(connection.CompareToConnectionIdentifier("x12E1D1"));
            // An identifier naming the pair matches; with D2 in place of D1 it does not.
            Assert.False(connection.CompareToConnectionIdentifier("x12E1D2"));
        }
    }

    /// <summary>
    /// DataManager is one instance for the whole process: every test that fills it belongs to this
    /// collection and empties it again.
    /// </summary>
    [Collection("DataManager")]
    public class LibraryDataManagerTests
    {
        [Fact]
        public void LookupsFollowTheDeviceAndConnectionLists()
        {
            DataManager data = DataManager.Instance;
            var me = new DDesktop { Serial = "M1" };
            var decoder = new Decoder { Serial = "D1" };
            var headset = new Headset { Serial = "H1" };
            // Serial marks M1 as this computer's own device for GetThisDevice.
            data.Serial = "M1";
            foreach (MidaBexDevice device in new MidaBexDevice[] { me, decoder, headset })
                data.DeviceList.Add(device);
            // Two links join me and the decoder, video one way and audio the other, and a third
            // joins me to the headset.
            data.ConnectionsList.Add(NSConnectionFactory.CreateConnection(NSConnectionType.Video, decoder, me));
            data.ConnectionsList.Add(NSConnectionFactory.CreateConnection(NSConnectionType.Audio, me, decoder));
            data.ConnectionsList.Add(NSConnectionFactory.CreateConnection(NSConnectionType.Video, me, headset));
            try
            {
                Assert.Same(me, data.GetThisDevice());
                Assert.Same(headset, data.GetDeviceBySerial("H1"));
                Assert.Null(data.GetDeviceBySerial("none"));
                // Each linked device appears once, in link order, even though the decoder has two
                // links with me.
                Assert.Equal(new MidaBexDevice[] { decoder, headset }, data.GetAllConnections(me));
                // A null device gives an empty result instead of throwing.
                Assert.Empty(data.GetAllConnections(null));
                // Types come in the order the links were added, whichever end each link starts
                // from.
                Assert.Equal(new[] { NSConnectionType.Video, NSConnectionType.Audio }, data.GetConnectedTypes(me, decoder));

                List<NSConnection> forDecoder = data.GetConnectionsFor(decoder);
                // GetConnectionsFor returns a separate list, so adding to it leaves the manager's
                // connections unchanged and the decoder still has two.
                forDecoder.Add(NSConnectionFactory.CreateConnection(NSConnectionType.Data, decoder, headset));
                Assert.Equal(2, data.GetConnectionsFor(decoder).Count);

                // ClearDeviceList empties the connections as well as the devices.
                data.ClearDeviceList();
                Assert.Empty(data.DeviceList);
                Assert.Empty(data.ConnectionsList);
            }
            finally
            {
                // The finally block clears again so a failed assertion leaves no devices or serial
                // for later tests in the collection.
                data.ClearDeviceList();
                data.Serial = "";
            }
        }
    }
}
