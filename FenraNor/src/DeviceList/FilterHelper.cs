/*
 * Counts devices by state and tests devices against the filter options for the device list.
 * UpdateDeviceStateCounts makes one pass over DataManager.Instance.DeviceList and writes the
 * Active, Online and Offline labels into the FilterViewModel. The three predicates each test a
 * single device against the type checkboxes, the state toggles or the search bar text,
 * independently of one another.
 */
using System.Linq;
using System.Windows.Controls;
using FenraNor.CustomControls;
using FenraNorLib;

namespace FenraNor.DeviceList
{
    class FilterHelper
    {
        private readonly SearchBarControl _searchBar;
        private readonly FilterViewModel _filterViewModel;
        public FilterHelper(SearchBarControl searchBar, FilterViewModel viewModel)
        {
            _searchBar = searchBar;
            _filterViewModel = viewModel;
        }

        public void UpdateDeviceStateCounts()
        {
            int numActive = 0;
            int numOnline = 0;
            int numOffline = 0;
            foreach (MidaBexDevice device in DataManager.Instance.DeviceList)
            {
                if (!device.IsOnline)
                {
                    numOffline += 1;
                    // Because of this skip, an offline device is never counted as active, even if
                    // it still reports connections.
                    continue; //Skip the rest checks if device is offline
                }

                numOnline += 1;
                if (device.Connections.Length > 0)
                {
                    numActive += 1;
                }
            }

            _filterViewModel.ActiveContent = $"{numActive} Active";
            _filterViewModel.OnlineContent = $"{numOnline} Online";
            _filterViewModel.OfflineContent = $"{numOffline} Offline";
        }

        public bool FilterUsingType(MidaBexDevice device)
        {
            // Each FilterTypes entry pairs an enabled flag with a type name. A device passes when
            // any enabled entry equals its type exactly, so with no type enabled no device passes.
            foreach (var type in _filterViewModel.FilterTypes)
            {
                if (type.Item1 && device.Type == type.Item2)
                {
                    return true;
                }
            }
            return false;
        }
        public bool FilterUsingState(MidaBexDevice device)
        {
            // The state toggles are ORed. With only IsActive set, an online device with zero
            // connections fails; with IsOnline also set, the same device passes.
            if (_filterViewModel.IsOffline && !device.IsOnline)
            {
                return true;
            }
            else if (_filterViewModel.IsOnline && device.IsOnline)
            {
                return true;
            }
            else if (_filterViewModel.IsActive && device.IsOnline && device.Connections.Length > 0)
            {
                return true;
            }
            return false;
        }

        public bool FilterUsingSearchBar(MidaBexDevice device)
        {
            // An empty search accepts every device. Otherwise the test is a lower-cased substring
            // match on Name or Serial, so "ab" matches serial "XAB12".
            if (_searchBar.Text == "")
            {
                return true;
            }

            string searchText = _searchBar.Text.ToLower();
            return (device.Name.ToLower().Contains(searchText) || device.Serial.ToLower().Contains(searchText));
        }
    }
}
