using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using FenraNor.DeviceList;
using FenraNor.Pages;
using FenraNorLib;
using Xunit;

namespace FenraNor.Tests
{
    /// <summary>
    /// The device list's order and the side panel's connect lists, through the program's own
    /// classes over the library's DataManager. DataManager is one instance for the whole process,
    /// so these tests share its collection and empty it again.
    /// </summary>
    [Collection("DataManager")]
    public class DevicesTests : IDisposable
    {
        private readonly DataManager _data = DataManager.Instance;

        // Device list row: name, serial, type id, -, online flag, version, -, connection count.
        private MidaBexDevice Add(string name, string serial, string typeId, bool isOnline = true)
        {
            MidaBexDevice device = MidaBexDevice.CreateDeviceFactory(new[] { name, serial, typeId, "", isOnline ? "1" : "0", "1.0.0", "", "0" }, "");
            // An encoder gets its encode capability from its first status report.
            if (device is Encoder)
                device.UpdateSettings(new[] { "SAN", "1.0.0" }, null);
            _data.DeviceList.Add(device);
            return device;
        }

        public void Dispose()
        {
            _data.ClearDeviceList();
            _data.Serial = "";
        }

        [Fact]
        public void SmartSorterPutsThisDeviceFirstThenSortsByTheChosenField()
        {
            MidaBexDevice bravo = Add("Bravo", "S3", "1");
            MidaBexDevice me = Add("Zulu", "S9", "5");
            MidaBexDevice alpha = Add("Alpha", "S5", "2");
            _data.Serial = "S9";

            MidaBexDevice[] Sorted(ListSortDirection direction, SortType type)
            {
                var list = new ArrayList(_data.DeviceList.ToList());
                list.Sort(new SmartSorter(direction, type));
                return list.Cast<MidaBexDevice>().ToArray();
            }

            Assert.Equal(new[] { me, alpha, bravo }, Sorted(ListSortDirection.Ascending, SortType.NAME));
            Assert.Equal(new[] { me, bravo, alpha }, Sorted(ListSortDirection.Descending, SortType.NAME));
            Assert.Equal(new[] { me, bravo, alpha }, Sorted(ListSortDirection.Ascending, SortType.ID));
            Assert.Equal(0, new SmartSorter(ListSortDirection.Ascending, SortType.NAME).Compare(me, me));

            // The Available list sorts its selectable wrappers the same way.
            var wrapped = new ArrayList(new[] { bravo, alpha, me }.Select(d => new SelectableMidaBexDevice { Device = d }).ToList());
            wrapped.Sort(new SmartSorterSelectable(ListSortDirection.Ascending, SortType.NAME));
            Assert.Equal(new[] { me, alpha, bravo }, wrapped.Cast<SelectableMidaBexDevice>().Select(w => w.Device));
        }

        [Fact]
        public void AvailableListOffersOnlineCompatiblePeersAndNarrowsWithTheSelection()
        {
            MidaBexDevice decoder = Add("Screen", "D1", "1");
            MidaBexDevice otherDecoder = Add("Wall", "D2", "1");
            MidaBexDevice encoder = Add("Cam", "E1", "2");
            MidaBexDevice otherEncoder = Add("Cam 2", "E2", "2");
            Add("Cam 3", "E3", "2", isOnline: false);

            Assert.Equal(new[] { encoder, otherEncoder }, decoder.GetAllowedToConnectList());

            // A decoder takes one video link, so choosing one encoder leaves no room for another.
            Assert.Equal(new[] { encoder, otherEncoder }, decoder.GetAllowedToConnect(new List<MidaBexDevice>()));
            Assert.Empty(decoder.GetAllowedToConnect(new List<MidaBexDevice> { encoder }));

            // Seen from the encoder the link runs the other way and fills the encoder's one link.
            Assert.Empty(encoder.GetAllowedToConnect(new List<MidaBexDevice> { decoder }));
            Assert.Equal(new[] { decoder, otherDecoder }, encoder.GetAllowedToConnectList());

            // Once linked, both ends are full and offer nothing more.
            _data.ConnectionsList.Add(NSConnectionFactory.CreateConnection(NSConnectionType.Video, decoder, encoder));
            Assert.Empty(encoder.GetAllowedToConnectList());
            Assert.Empty(decoder.GetAllowedToConnectList());
        }

        [Fact]
        public void SelectionInOneConnectListMarksTheSameDeviceInTheOther()
        {
            MidaBexDevice encoder = Add("Cam", "E1", "2");
            MidaBexDevice decoder = Add("Screen", "D1", "1");
            var available = new ObservableCollection<SelectableMidaBexDevice>
            {
                new SelectableMidaBexDevice { Device = encoder },
                new SelectableMidaBexDevice { Device = decoder },
            };
            // The Recent list holds its own wrapper for the same device.
            var picked = new SelectableMidaBexDevice { Device = decoder, IsSelected = true };

            SelectableMidaBexDevice.ChangeIsSelectedInCollection(available, picked, true);
            Assert.Equal(new[] { false, true }, available.Select(w => w.IsSelected));

            SelectableMidaBexDevice.ChangeIsSelectedInCollection(available, new SelectableMidaBexDevice { Device = Add("Other", "X1", "2") }, true);
            SelectableMidaBexDevice.ChangeIsSelectedInCollection(available, picked, false);
            Assert.All(available, w => Assert.False(w.IsSelected));
        }
    }
}
