/*
 * Lets the user choose devices to connect to the currently selected device, using two tabs: an
 * available list narrowed by a search bar, and a recent list built from the selected device's
 * recent-call serials. Setting SelectedDevice clears any selection and the search text, then
 * RefreshLists rebuilds both collections through a debounced UI action. A property change on any
 * device in the global DataManager list also starts a refresh. After each selection change,
 * DeterminePotentialConnectionsFromIsSelected enables or disables rows based on what the selected
 * device allows, and the Add button passes the merged selection to CSEngine.AddConnections.
 */
using FenraNor.DeviceList;
using FenraNor.Pages;
using FenraNor.Utilities;
using FenraNorLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace FenraNor.CustomControls
{
    public partial class DeviceConnectionsControl : UserControl
    {
        /// <summary>
        /// Backing field for SelectedDevice; it is null until a device is assigned, and
        /// RefreshLists does nothing while it is null.
        /// </summary>
        private MidaBexDevice _device;
        /// <summary>
        /// The recent collection is bound directly to RecentDeviceList, while the available one is
        /// shown only through the filtered default view returned by FilteredDeviceList.
        /// </summary>
        private readonly ObservableCollection<SelectableMidaBexDevice> _recentDeviceList = new ObservableCollection<SelectableMidaBexDevice>();
        private readonly ObservableCollection<SelectableMidaBexDevice> _availableDeviceList = new ObservableCollection<SelectableMidaBexDevice>();
        /// <summary>
        /// One debouncer is shared by RefreshLists and the recent list's Loaded handler, so both
        /// schedule their work through the same DebounceUI call.
        /// </summary>
        private readonly Debouncer _debouncer = new Debouncer(10);

        /// <summary>
        /// Does nothing when the list is empty; after a device change it returns both lists to
        /// their top.
        /// </summary>
        private void ScrollToFirst(ListBox listBox)
        {
            if (listBox.Items.Count > 0)
            {
                var firstItem = listBox.Items[0];
                listBox.ScrollIntoView(firstItem); // Ensure the item is visible
            }
        }

        public MidaBexDevice SelectedDevice
        {
            get { return _device; }
            // Only a different reference starts a reset, so assigning the same device again does
            // nothing; call ResetAndRefresh to reload without changing the device.
            set
            {
                if (_device != value)
                {
                    _device = value;
                    OnDeviceChanged();
                }
            }
        }

        /// <summary>
        /// Selections are cleared and the button disabled before the lists are rebuilt, so nothing
        /// chosen for the previous device carries over. Clearing the search text also refreshes the
        /// filter through the TextChanged handler.
        /// </summary>
        private void OnDeviceChanged()
        {            
            AvailableDeviceList.SelectedItem = null;
            RecentDeviceList.SelectedItem = null;
            AddConnectionsButton.IsEnabled = false;
            ScrollToFirst(AvailableDeviceList);
            ScrollToFirst(RecentDeviceList);
            SearchBarDeviceList.Text = "";
            ResetAndRefresh();
            ResetViewToAvailable();
        }

        public void ResetViewToAvailable()
        {
            // Index 0 is the tab whose list decides the Add action's visibility in RefreshLists
            // (index 1 is the recent tab).
            ConnectionsTabControl.SelectedIndex = 0;
        }


        public void ResetAndRefresh()
        {
            // Only the recent collection is emptied; the available collection is handed as is to
            // RefreshCollection.
            _recentDeviceList.Clear(); // Clear the list before refreshing
            RefreshLists();
        }

        /// <summary>
        /// The initial RefreshLists at the end returns at once, because no device has been selected
        /// yet at construction.
        /// </summary>
        public DeviceConnectionsControl()
        {
            InitializeComponent();

            // Bind ListBoxes to their respective collections
            RecentDeviceList.ItemsSource = _recentDeviceList;
            _availableDeviceList.Clear();
            // The ListBox binds to the collection view rather than the raw collection, so the
            // search filter applies to what it shows.
            AvailableDeviceList.ItemsSource = FilteredDeviceList;
            FilteredDeviceList.Refresh();
            AvailableDeviceList.Items.IsLiveSorting = true;
            RecentDeviceList.Items.IsLiveSorting = true;
            SmartSorterSelectable.SortDeviceListByName(AvailableDeviceList);

            // Listener for the search bar
            SearchBarDeviceList.TextChanged += SearchBarDeviceList_TextChanged;

            // Listen for changes in the global device list
            DataManager.Instance.DeviceList.CollectionChanged += DeviceList_CollectionChanged;

            // Subscribe to existing items' PropertyChanged events
            foreach (var device in DataManager.Instance.DeviceList)
            {
                // Each device already in the global list is subscribed here;
                // DeviceList_CollectionChanged keeps the subscriptions in step for devices added
                // or removed later.
                device.Subscribe(Item_PropertyChanged);
            }

            // Perform the initial refresh after setup
            RefreshLists();
        }

        /// <summary>
        /// Undoes the constructor's subscriptions to the search bar, to the global list and to each
        /// device in it.
        /// </summary>
        ~DeviceConnectionsControl()
        {
            // Remove listeners
            SearchBarDeviceList.TextChanged -= SearchBarDeviceList_TextChanged;
            // Unsubscribe everything
            DataManager.Instance.DeviceList.CollectionChanged -= DeviceList_CollectionChanged;

            // Unsubscribe from existing items' PropertyChanged events
            foreach (var device in DataManager.Instance.DeviceList)
            {
                device.Unsubscribe(Item_PropertyChanged);
            }
        }

        /// <summary>
        /// A Replace change supplies both NewItems and OldItems, so the new device is subscribed
        /// and the old one unsubscribed in one call.
        /// </summary>
        private void DeviceList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Handle added items
            if (e.NewItems != null)
            {
                foreach (MidaBexDevice newItem in e.NewItems)
                {
                    newItem.Subscribe(Item_PropertyChanged);
                }
            }

            // Handle removed items
            if (e.OldItems != null)
            {
                foreach (MidaBexDevice oldItem in e.OldItems)
                {
                    oldItem.Unsubscribe(Item_PropertyChanged);
                }
            }
        }
        /// <summary>
        /// Any property change on any subscribed device rebuilds both lists, and the debouncer
        /// limits how often that work runs.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is MidaBexDevice device)
            {
                RefreshLists();
            }
        }

        /// <summary>
        /// Checks for a device both before and inside the debounced action, because the action runs
        /// later and the device may have been cleared by then.
        /// </summary>
        private void RefreshLists()
        {
            if (SelectedDevice == null)
            {
                return;
            }

            _debouncer.DebounceUI(() =>
            {
                if (SelectedDevice == null)
                {
                    // unfortunate, but the connection between the debounce and the selected device is
                    // not as strict as we would like. This is to prevent a crash when another debounce
                    // causes RefreshLists to be called when the selected device is null.
                    return;
                }
                bool showAddConnectionAction;

                // GetAllowedToConnectList yields the devices we can connect to
                var availableDevices = SelectedDevice.GetAllowedToConnectList();

                // RefreshCollection's result decides the Add action only for the tab currently
                // shown: the available result when index 0 is selected, and the recent result
                // below when index 1 is selected.
                showAddConnectionAction = SelectableMidaBexDevice.RefreshCollection(_availableDeviceList, availableDevices, NoAvailableTextBlock, AvailableDeviceList);
                if (ConnectionsTabControl.SelectedIndex == 0)
                {
                    ShowAddConnectionAction(showAddConnectionAction);
                }
                FilteredDeviceList.Refresh();

                // Update recent calls
                var recentDevices = new List<MidaBexDevice>();
                // Recent serials that GetDeviceBySerial cannot resolve are skipped, and the rest
                // keep their recent-call order.
                foreach (var recentSerial in SelectedDevice.GetRecentCalls())
                {
                    var recentDevice = DataManager.Instance.GetDeviceBySerial(recentSerial);
                    if (recentDevice != null)
                    {
                        recentDevices.Add(recentDevice);
                    }
                }
                
                showAddConnectionAction = SelectableMidaBexDevice.RefreshCollection(_recentDeviceList, recentDevices, NoRecentTextBlock, RecentDeviceList);
                if (ConnectionsTabControl.SelectedIndex == 1)
                {
                    ShowAddConnectionAction(showAddConnectionAction);
                }

                // With the collections rebuilt, the row enable states and the last-call labels are
                // recalculated for the new items.
                DisableInvalidRecentDevices();
                UpdateRecentTime();
                DeterminePotentialConnectionsFromIsSelected();
            });
        }

        /// <summary>
        /// A selection keeps the controls visible even when the list is empty; for example, with no
        /// items listed but one device still selected, the count is 1, so the search bar and button
        /// stay and the FAQ panel stays hidden.
        /// </summary>
        private void ShowAddConnectionAction(bool show)
        {
            // there are available items, so we show the add connection button
            // there are selected items, so we want to show then button and search bar
            if (show || DeterminePotentialConnectionsFromIsSelected() != 0)
            {
                SearchBarDeviceList.Visibility = Visibility.Visible;
                AddConnectionsButton.Visibility = Visibility.Visible;
                FaqParent.Visibility = Visibility.Collapsed;
            } 
            else
            {
                SearchBarDeviceList.Visibility = Visibility.Collapsed;
                AddConnectionsButton.Visibility = Visibility.Collapsed;
                FaqParent.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Writes a readable last-call time into each recent row's LastCallTime text block.
        /// </summary>
        private void UpdateRecentTime()
        {
            if (SelectedDevice == null)
            {
                return;
            }
            // Only rows whose container has been generated are updated; rows without a container
            // are skipped.
            foreach (var item in RecentDeviceList.ItemsSource)
            {
                var container = RecentDeviceList.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                if (container != null)
                {
                    var recentCalls = SelectedDevice.GetRecentCalls();
                    var recentCallTimes = SelectedDevice.GetRecentCallsTime();
                    // GetRecentCalls and GetRecentCallsTime are read as parallel arrays: a serial
                    // at index 2 uses the time at index 2, and the label is left alone unless the
                    // times array has at least 3 entries.
                    var index = recentCalls.ToArray().ToList().IndexOf((item as SelectableMidaBexDevice).Device.Serial);
                    if (index >= 0 && recentCallTimes.Length > index)
                    {
                        // Applying the templates first creates the template's visual children, so
                        // the named text block can be found.
                        container.ApplyTemplate();  // Force template application
                        var contentPresenter = container.FindVisualChildren<ContentPresenter>().FirstOrDefault();
                        if (contentPresenter != null)
                        {
                            contentPresenter.ApplyTemplate();  // Force template application
                            if (VisualTreeHelper.GetChild(contentPresenter, 0) is DependencyObject templateRoot)
                            {
                                var textBlock = templateRoot.FindDescendantByName<TextBlock>("LastCallTime");
                                if (textBlock != null)
                                {
                                    string dateString = Utils.GetDateComparisonInReadableFormat(recentCallTimes[index]);
                                    // An empty readable string hides the label instead of showing
                                    // a blank line.
                                    textBlock.Visibility = dateString.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                                    textBlock.Text = dateString;
                                    textBlock.ToolTip = recentCallTimes[index];
                                }
                            }
                        }
                    }
                }
            }
        }

        private void ConnectionsTabControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            e.Handled = true;
            // Splits the width between the two tabs, minus 2 each, with a floor of 0; for example,
            // a width of 300 gives each tab 148.
            var width = ConnectionsTabControl.ActualWidth / 2 - 2;
            if (width < 0)
                width = 0;
            AvailableTabItem.Width = width;
            RecentTabItem.Width = width;
        }

        public ICollectionView FilteredDeviceList
        {
            get
            {
                // GetDefaultView returns the same view for the same collection, so every access
                // sets the filter again on that one shared view.
                ICollectionView view = System.Windows.Data.CollectionViewSource.GetDefaultView(_availableDeviceList);
                view.Filter = p =>
                {
                    return FilterDeviceList((SelectableMidaBexDevice)p);
                };

                // The "no results" message shows only when the source has devices but the filter
                // hides all of them.
                NoSearchTextBlock.Visibility = ((view.IsEmpty) && (_availableDeviceList.Count > 0)) ? Visibility.Visible : Visibility.Collapsed;

                return view;
            }
        }

        /// <summary>
        /// An empty search accepts every device; otherwise it is a case-insensitive substring match
        /// on name or serial, so "ab" matches the serial "XAB12".
        /// </summary>
        private bool FilterDeviceList(SelectableMidaBexDevice device)
        {
            if (SearchBarDeviceList.Text == "")
            {
                return true;
            }
            return device.Device.Name.ToLower().Contains(SearchBarDeviceList.Text.ToLower()) || device.Device.Serial.ToLower().Contains(SearchBarDeviceList.Text.ToLower());
        }

        private void DisableInvalidRecentDevices()
        {
            DeterminePotentialConnectionsFromIsSelected();
        }

        /// <summary>
        /// Merges the selected devices from both lists, each device counted once, and returns that
        /// count. As a side effect, it enables or disables the generated rows.
        /// </summary>
        private int DeterminePotentialConnectionsFromIsSelected()
        {
            var selectedAvailable = _availableDeviceList.Where(item => item.IsSelected).ToList();
            var selectedRecent = _recentDeviceList.Where(item => item.IsSelected).ToList();
            var suppliedDevices = new List<MidaBexDevice>();
            foreach (var item in selectedAvailable)
            {
                if (!suppliedDevices.Contains(item.Device))
                {
                    suppliedDevices.Add(item.Device);
                }
            }
            foreach (var item in selectedRecent)
            {            
                if (!suppliedDevices.Contains(item.Device))
                {
                    suppliedDevices.Add(item.Device);
                }
            }
            // With no selected device it returns 0 even if items are selected, and row states are
            // left as they were.
            if (SelectedDevice == null)
            {
                return 0;
            }
            var availableDevices = SelectedDevice.GetAllowedToConnectList();
            var allowedDevices = SelectedDevice.GetAllowedToConnect(suppliedDevices);
            foreach (SelectableMidaBexDevice device in AvailableDeviceList.ItemsSource)
            {
                var container = AvailableDeviceList.ItemContainerGenerator.ContainerFromItem(device) as ListBoxItem;
                if (container != null)
                {
                    // An available row stays enabled if it is already chosen or if
                    // GetAllowedToConnect still permits it alongside the current choice.
                    if (!suppliedDevices.Contains(device.Device) && !allowedDevices.Contains(device.Device))
                    {
                        device.IsEnabled = false;
                        container.IsEnabled = false;
                    }
                    else
                    {
                        device.IsEnabled = true;
                        container.IsEnabled = true;
                    }
                }
            }
            foreach (SelectableMidaBexDevice device in RecentDeviceList.ItemsSource)
            {
                var container = RecentDeviceList.ItemContainerGenerator.ContainerFromItem(device) as ListBoxItem;
                if (container != null)
                {
                    // the device must also be in the available list
                    var foundInAvailable = _availableDeviceList.FirstOrDefault(searchItem => device.Device.Serial == searchItem.Device.Serial);
                    // A recent row also needs a serial match in the available collection, so a
                    // recent device that cannot be connected now stays disabled.
                    if ((!suppliedDevices.Contains(device.Device) && !allowedDevices.Contains(device.Device)) || foundInAvailable == null)
                    {
                        device.IsEnabled = false;
                        container.IsEnabled = false;
                    }
                    else
                    {
                        device.IsEnabled = true;
                        container.IsEnabled = true;
                    }
                }
            }
            return suppliedDevices.Count;
        }

        /// <summary>
        /// A selection in one list is passed to ChangeIsSelectedInCollection for the other list's
        /// collection, so the same device is reflected on both tabs.
        /// </summary>
        private void DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox thisListBox)
            {
                foreach (SelectableMidaBexDevice item in e.AddedItems)
                {
                    if (thisListBox == RecentDeviceList)
                    {
                        SelectableMidaBexDevice.ChangeIsSelectedInCollection(_availableDeviceList, item, true);
                    }
                    else if (thisListBox == AvailableDeviceList)
                    {
                        SelectableMidaBexDevice.ChangeIsSelectedInCollection(_recentDeviceList, item, true);
                    }
                }
                foreach (SelectableMidaBexDevice item in e.RemovedItems)
                {
                    if (thisListBox == RecentDeviceList)
                    {
                        SelectableMidaBexDevice.ChangeIsSelectedInCollection(_availableDeviceList, item, false);
                    }
                    else if (thisListBox == AvailableDeviceList)
                    {
                        SelectableMidaBexDevice.ChangeIsSelectedInCollection(_recentDeviceList, item, false);
                    }
                }
            }
            // Counts distinct devices, so choosing device A on both tabs gives "Add 1 Connection";
            // 3 distinct devices give "Add 3 Connections".
            var enabledCount = DeterminePotentialConnectionsFromIsSelected();

            if (enabledCount == 0)
            {
                AddConnectionsButton.IsEnabled = false;
                AddConnectionsButton.Content = "Add Connections";
            }
            else
            {
                AddConnectionsButton.IsEnabled = true;
                if (enabledCount == 1)
                {
                    AddConnectionsButton.Content = "Add 1 Connection";
                }
                else
                {
                    AddConnectionsButton.Content = $"Add {enabledCount} Connections";
                }
            }
        }

        // When typed in the search bar for the available device list 
        private void SearchBarDeviceList_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-runs the filter on the available view with the new search text.
            FilteredDeviceList.Refresh();
        }

        private void SearchDeviceListComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {            
            FilteredDeviceList.Refresh();
        }

        private void ConnectionsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Refreshing after a tab switch makes the Add action's visibility follow the list that
            // is now shown.
            RefreshLists();
            e.Handled = true;
        }

        private void RecentCallsListBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Once the recent list has loaded, its row containers exist, so the enable states can
            // be applied to them.
            _debouncer.DebounceUI(() =>
            {
                DisableInvalidRecentDevices();
            });
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender == AddConnectionsButton)
            {
                // Both lists are merged by serial: with A and B selected as available and B and C
                // selected as recent, the recent B is dropped, giving A, B, C.
                var addableDeviceList = _availableDeviceList.Where(item => item.IsSelected).ToList();
                var recentDevices = _recentDeviceList.Where(item => item.IsSelected).ToList();
                // constrain addable devices list to not include recent items
                // this is because they in theory should already be in the addable list
                // so we will not create a duplicate list
                foreach (var item in addableDeviceList)
                {
                    var foundInRecent = recentDevices.FirstOrDefault(searchItem => item.Device.Serial == searchItem.Device.Serial);
                    if (foundInRecent != null)
                    {
                        recentDevices.Remove(foundInRecent);
                    }
                }
                foreach (var recentDevice in recentDevices)
                {
                    if (!addableDeviceList.Contains(recentDevice))
                    {
                        addableDeviceList.Add(recentDevice);
                    }
                }
                var deviceList = addableDeviceList.Select(item => item.Device).ToList();
                // The merged devices are passed, together with the selected device, to
                // CSEngine.AddConnections.
                CSEngine.Instance.AddConnections(SelectedDevice, deviceList);
            }
            else if (sender == ViewFaqButton)
            {
                // The FAQ button opens the help section about connections on the video feed page.
                VideoFeedPage.Instance.ShowHelpSectionWithConnections();
            }
        }
    }
}
