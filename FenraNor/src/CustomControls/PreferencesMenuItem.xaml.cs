/*
 * A preferences page, derived from MainMenuItem, that edits per-user options (hardware
 * acceleration, system tray), engine and audio switches, and the media output folder. It also
 * lists devices with a search filter. _availableDeviceList mirrors the Encoder, Decoder and NSData
 * entries of DataManager.Instance.DeviceList. Property changes on any device call the debounced
 * RefreshLists, which adds and removes entries, while collection changes only attach or detach
 * that property handler. The list box shows the default view of the mirror, filtered by the search
 * bar. EnableMenuItem loads current values into the controls, and DisableMenuItem saves devices
 * only if the item was enabled before.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using FenraNorLib;
using FenraNor.JsonLoaders;
using FenraNor.Pages;
using FenraNor.Utilities;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for PreferencesMenuItem.xaml
    /// </summary>
    public partial class PreferencesMenuItem : MainMenuItem
    {
        // Available device lists
        private readonly ObservableCollection<MidaBexDevice> _availableDeviceList = new();
        /// <summary>
        /// RefreshLists sends its work through this debouncer rather than running it on each device
        /// property change.
        /// </summary>
        private readonly Debouncer _debouncer = new(100);

        public PreferencesMenuItem()
        {
            InitializeComponent();

            // Re-initialize
            _availableDeviceList.Clear();

            // Set filter options
            AvailableDeviceList.ItemsSource = FilteredDeviceList;
            // Live sorting lets the list reorder itself when a sorted property of a shown device
            // changes, without rebuilding the list.
            AvailableDeviceList.Items.IsLiveSorting = true;
            FilteredDeviceList.Refresh();

            SmartSorter.SortDeviceListByName(AvailableDeviceList);

            // Subscribe to the searchbar text changed event
            SearchBarDeviceList.TextChanged += SearchBarDeviceList_TextChanged;

            // Subscribe to device list changes
            DataManager.Instance.DeviceList.CollectionChanged += DeviceList_CollectionChanged;

            // Subscribe to items in the initial collection
            foreach (MidaBexDevice device in DataManager.Instance.DeviceList)
            {
                // Devices already in the list need their handler attached here, because
                // CollectionChanged only reports later additions and removals.
                device.Subscribe(Item_PropertyChanged);
            }

            // Load initial data
            RefreshLists();

        }

        ~PreferencesMenuItem()
        {
            // Unsubscribe from the searchbar text changed event
            SearchBarDeviceList.TextChanged -= SearchBarDeviceList_TextChanged;
            // Unsubscribe from device list changes
            DataManager.Instance.DeviceList.CollectionChanged -= DeviceList_CollectionChanged;

            // Unsubscribe from items in the initial collection
            foreach (MidaBexDevice device in DataManager.Instance.DeviceList)
            {
                // Mirrors the constructor's subscriptions for the devices still in the list.
                device.Unsubscribe(Item_PropertyChanged);
            }
        }

        public override void EnableMenuItem()
        {
            // Marks the item enabled, so DisableMenuItem saves the chosen devices.
            base.EnableMenuItem();

            // Check current configuration
            UserConfig user = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey);
            // Without a matching user, the two checkboxes keep whatever state they had and the
            // problem is only logged.
            if (user != null)
            {
                HardwareAccelerationCheckBox.IsChecked = user.IsHardwareAccelerationEnabled;
                SystemTrayCheckBox.IsChecked = user.IsSystemTrayEnabled;
            }
            else
            {
                System.Console.WriteLine("Preferences user not found in the list");
            }

            // Clear search text
            SearchBarDeviceList.Text = "";
            AutoAcceptedExpander.IsExpanded = false;
            // Placeholder count. The debounced RefreshLists at the end of this method writes the
            // real number.
            AutoAcceptedHeader.Text = "Choose Specific Devices (0)";

            AllowAudioRemote.IsChecked = CSAudio.IsRemoteControlEnabled;
            AllowPersistentConnections.IsChecked = CSEngine.IsPersistentConnectionsEnabled;
            AllowAutoAccepted.IsChecked = CSEngine.IsAutoAcceptedCallsEnabled;
            MediaOutputTextBlock.Text = CSEngine.MediaPath;

            // Brings the expander's visibility and CallManager.CanAutoAcceptAll in line with the
            // checkbox just loaded.
            ToggleAutoAcceptedExpander();

            // Select first preference option
            PrefsTabControl.SelectedIndex = 0;

            // Refresh lists
            RefreshLists();

        }

        /// <summary>
        /// The enabled flag is captured before base.DisableMenuItem runs, so the save decision uses
        /// the state the item had on entry.
        /// </summary>
        public override void DisableMenuItem()
        {
            // Check if item was previously enabled
            var prevEnabled = _isItemEnabled;
            // Disable item
            base.DisableMenuItem();
            
            // Save new preferences
            if (prevEnabled)
            {
                UserPresetsLoaderPerGroup.SaveDevices();
            }

            // Clear search text
            SearchBarDeviceList.Text = "";
            AutoAcceptedExpander.IsExpanded = false;
        }

        // Checkbox events
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // One handler serves several checkboxes, and the branch is chosen by sender. The two
            // per-user options are written to the current user and saved to the server config. The
            // engine and audio switches are set directly, with no save here.
            if (sender == HardwareAccelerationCheckBox)
            {
                var isEnabled = HardwareAccelerationCheckBox.IsChecked.Value;
                // The user is looked up on every change. If none is found, nothing is updated or
                // saved.
                UserConfig user = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey);
                // If the user exist
                if(user == null)
                {
                    System.Console.WriteLine("User not found in the list");
                    return;
                }
                // Update value
                user.IsHardwareAccelerationEnabled = isEnabled;
                // Save changes
                new ServerConfigLoader().Save();
            }
            else if (sender == SystemTrayCheckBox)
            {
                var isEnabled = SystemTrayCheckBox.IsChecked.Value;
                UserConfig user = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey);
                // If the user exist
                if (user == null)
                {
                    System.Console.WriteLine("User not found in the list");
                    return;
                }
                // Update value
                user.IsSystemTrayEnabled = isEnabled;
                // Save changes
                new ServerConfigLoader().Save();
            }
            else if (sender == AllowAudioRemote)
            {
                CSAudio.IsRemoteControlEnabled = AllowAudioRemote.IsChecked.Value;

            }
            else if (sender == AllowPersistentConnections)
            {
                CSEngine.IsPersistentConnectionsEnabled = AllowPersistentConnections.IsChecked.Value;

            }
            else if (sender == AllowAutoAccepted)
            {
                CSEngine.IsAutoAcceptedCallsEnabled = AllowAutoAccepted.IsChecked.Value;
                // Auto-accept also controls whether per-device choice is offered, so the expander
                // is updated together with the flag.
                ToggleAutoAcceptedExpander();
            }
        }


        /// <summary>
        /// With auto-accept-all checked, the per-device expander is hidden, because every call is
        /// accepted. When unchecked, the expander appears so specific devices can be chosen. The
        /// same flag is copied to the call manager.
        /// </summary>
        private void ToggleAutoAcceptedExpander()
        {
            // Show auto accepted expander
            AutoAcceptedExpander.Visibility = AllowAutoAccepted.IsChecked.Value ? Visibility.Collapsed : Visibility.Visible;

            // Update call manager value => will update accepted from devices
            CSEngine.Instance.CallManager.CanAutoAcceptAll = AllowAutoAccepted.IsChecked.Value;
        }

        /// <summary>
        /// This will automatically update whenever the searchbartextchanged
        /// </summary>
        public ICollectionView FilteredDeviceList
        {
            // Each access fetches the default view of the mirror, which WPF reuses per collection.
            // It reassigns the filter and recomputes the empty-search message.
            get
            {
                ICollectionView view = CollectionViewSource.GetDefaultView(_availableDeviceList);
                view.Filter = p => { return FilterDeviceList((MidaBexDevice)p); };

                // Example: three devices with search "xyz" matching none gives an empty view with
                // count 3, so "no results" shows. With no devices at all, NoAvailableTextBlock
                // covers that case instead.
                NoSearchTextBlock.Visibility = view.IsEmpty && _availableDeviceList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

                return view;
            }
        }

        /// <summary>
        /// Only keeps per-device subscriptions in step with the list. Membership changes reach the
        /// mirror when a later property change or EnableMenuItem calls RefreshLists.
        /// </summary>
        private void DeviceList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (MidaBexDevice item in e.NewItems)
                {
                    item.Subscribe(Item_PropertyChanged);
                }
            }
            if (e.OldItems != null)
            {
                foreach (MidaBexDevice item in e.OldItems)
                {
                    item.Unsubscribe(Item_PropertyChanged);
                }
            }
        }

        private bool FilterDeviceList(MidaBexDevice device)
        {
            // An empty search matches every device. Otherwise a case-insensitive substring match
            // on name or serial applies, so "enc" matches a name like "Encoder-1" or a serial like
            // "ENC42".
            if (SearchBarDeviceList.Text == "")
            {
                return true;
            }
            return device.Name.ToLower().Contains(SearchBarDeviceList.Text.ToLower()) || device.Serial.ToLower().Contains(SearchBarDeviceList.Text.ToLower());
        }

        /// <summary>
        /// Handles changes in properties of items in the collection
        /// </summary>
        private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Check if the item is a device
            if (sender is MidaBexDevice)
            {
                // Any property change on any device triggers the debounced refresh.
                RefreshLists();
            }
        }

        // Performs logic when some text has changed
        private void SearchBarDeviceList_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilteredDeviceList.Refresh();
        }


        private void RefreshLists()
        {
            // Rebuilds the allowed-device set, reconciles the mirror, and rewrites the header with
            // the count of allowed devices marked auto-accepted. For example, two allowed devices
            // with one auto-accepted gives "(1)". The view is refreshed only when membership
            // actually changed.
            _debouncer.DebounceUI(() =>
            {
                // Get list of available devices
                var available = DataManager.Instance.DeviceList.Where(device => IsAllowedDevice(device)).ToList();

                // Refresh observable collections
                bool needsRefresh = RefreshCollection(_availableDeviceList, available, NoAvailableTextBlock, AvailableDeviceList);

                // Refresh header description
                var acceptedCount = DataManager.Instance.DeviceList.Count(device => IsAllowedDevice(device) && device.IsAutoAccepted);
                AutoAcceptedHeader.Text = $"Choose Specific Devices ({acceptedCount})";

                if (needsRefresh)
                {
                    FilteredDeviceList.Refresh();
                }
            });
        }

        private bool IsAllowedDevice(MidaBexDevice device)
        {
            // Exact type comparison, so subclasses of these three types are left out.
            return device.GetType() == typeof(Encoder) || device.GetType() == typeof(Decoder) || device.GetType() == typeof(NSData);
        }

        /// <summary>
        /// Adds listed devices whose serial is not yet present, and removes mirror entries no
        /// longer contained in the list (by Contains). It toggles the empty-state text against the
        /// list box and returns true if anything was added or removed.
        /// </summary>
        private bool RefreshCollection(ObservableCollection<MidaBexDevice> collection, List<MidaBexDevice> list, TextBlock noDevicesTextBlock, ListBox listBox)
        {
            bool needsRefresh = false;

            // Add new items
            foreach (var item in list)
            {
                var existingItem = collection.FirstOrDefault(searchItem => item.Serial == searchItem.Serial);

                if (existingItem == null)
                {
                    collection.Add(item);
                    needsRefresh = true;
                }

            }

            // Remove outdated items
            for (int i = collection.Count - 1; i >= 0; i--)
            {
                var item = collection[i];

                // If item does not exist
                if (!list.Contains(item))
                {
                    // The loop runs backwards so RemoveAt does not shift the indexes still to be
                    // visited.
                    collection.RemoveAt(i);
                    needsRefresh = true;
                }
            }

            // Display or hide no devices text
            noDevicesTextBlock.Visibility = collection.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            listBox.Visibility = collection.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            return needsRefresh;
        }


        // Media
        private void MediaOutputButton_Click(object sender, RoutedEventArgs e)
        {
            var path = FileUtils.SelectFolder(CSEngine.MediaPath);
            // A null result leaves the media path unchanged.
            if(path != null)
            {
                CSEngine.MediaPath = path;
                MediaOutputTextBlock.Text = path;
            }
        }
    }


}
