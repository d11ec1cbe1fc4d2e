/*
 * Keeps a WPF filter panel over the shared device list. Each device in
 * DataManager.Instance.DeviceList gets a DeviceControl in _devCtrl, and a default collection view
 * filters those controls by state, type and search text and groups them by their Group string.
 * Named groups live in the parallel lists _groups and _groupNames, where index 0 is Unassigned
 * with no toggle, so group i matches groupFilter toggle i - 1. Device list or device property
 * changes call Refresh, which re-filters, syncs each group collection with the view's group of the
 * same name, and recounts states.
 */
using FenraNor.DeviceList;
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
using System.Windows.Threading;

namespace FenraNor.CustomControls
{
    public partial class DeviceFilterControl : UserControl, INotifyPropertyChanged, IDisposable
    {
        private readonly FilterViewModel           _filterViewModel = new FilterViewModel();
        /// <summary>
        /// One control per device, matched to devices by Serial; the Remove handler also assumes it
        /// keeps the same order as the device list.
        /// </summary>
        private readonly ObservableCollection<DeviceControl> _devCtrl = new ObservableCollection<DeviceControl>();
        /// <summary>
        /// Parallel to _groupNames by index, so every add or remove must touch both lists at the
        /// same position.
        /// </summary>
        private readonly List<ObservableCollection<DeviceControl>> _groups = new List<ObservableCollection<DeviceControl>>();
        private readonly List<string>              _groupNames = new List<string>();
        private readonly FilterHelper              _filterHelper;
        private readonly Debouncer           _refreshDebouncer = new Debouncer(150);

        private readonly bool                      _isInitialized;
        private bool                               _isFilterActive;
        public event PropertyChangedEventHandler   PropertyChanged;

        /// <summary>
        /// Static, so every instance of this control shares one zoom value.
        /// </summary>
        private static float _zoomLevel = 1f;

        /// <summary>
        /// Snapshots written by SaveFilters and read by LoadFilters; each save replaces the
        /// previous one.
        /// </summary>
        private readonly List<bool> _typeFilterSaver = new List<bool>();
        private readonly List<bool> _groupFilterSaver = new List<bool>();
        private readonly List<bool> _statusFilterSaver = new List<bool>();
        private string _nameFilterSaver = "";

        /// <summary>
        /// Starts with an empty delegate, so it can be raised without a null check.
        /// </summary>
        public event GroupSelectionChangedEventHandler OnGroupSelectionChanged = delegate { };

        public DeviceFilterControl()
        {
            InitializeComponent();

            // Must follow InitializeComponent, which creates SearchBarDeviceName.
            _filterHelper = new FilterHelper(SearchBarDeviceName, _filterViewModel);

            statusFilter.DataContext = _filterViewModel;
            TypeParent.DataContext = _filterViewModel;

            // Until this is true, ListBox_SelectionChanged and ToggleButton_Click return early, so
            // events raised while the XAML is built do nothing.
            _isInitialized = true;
            // Creates group index 0 first; this is the only group that gets no toggle in
            // groupFilter.
            CreateNewGroup(GroupControl.Unassigned);

            for (int i = 0; i < DataManager.Instance.DeviceList.Count; i++)
                _devCtrl.Add(new DeviceControl(DataManager.Instance.DeviceList[i]));

            DataManager.Instance.DeviceList.CollectionChanged += DeviceList_CollectionChanged;

            foreach (MidaBexDevice device in DataManager.Instance.DeviceList)
                device.Subscribe(Item_PropertyChanged);
        }

        #region ICollectionView Trigger
        public float ZoomLevel
        {
            get => _zoomLevel;
            // Raises the change for CanvasZoomLevel, the display string derived from this value.
            set { _zoomLevel = value; OnPropertyChanged("CanvasZoomLevel"); }
        }

        /// <summary>
        /// Formats with two decimals, e.g. 1.5f gives "x1.50".
        /// </summary>
        public string CanvasZoomLevel => "x" + ZoomLevel.ToString("n2");

        public string FiltersEnabled => _isFilterActive ? "Active" : "None";

        /// <summary>
        /// Detaches the same handlers as Dispose; after an explicit Dispose, SuppressFinalize keeps
        /// this from running again.
        /// </summary>
        ~DeviceFilterControl() => Dispose();

        protected virtual void OnPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public void Dispose()
        {
            DataManager.Instance.DeviceList.CollectionChanged -= DeviceList_CollectionChanged;
            foreach (MidaBexDevice device in DataManager.Instance.DeviceList)
                device.Unsubscribe(Item_PropertyChanged);
            GC.SuppressFinalize(this);
        }

        private void DeviceList_CollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                {
                    // The new device is taken as the last item of the sender list, so this assumes
                    // additions land at the end.
                    var list = sender as ObservableCollection<MidaBexDevice>;
                    bool deviceExists = false;

                    // Make sure this is not a duplicate new device
                    foreach (DeviceControl control in _devCtrl)
                    {
                        // A control whose device has the same Serial counts as existing, so a
                        // re-added device keeps its old control.
                        if (control.Device.Serial != list[list.Count - 1].Serial) continue;
                        deviceExists = true;
                    }

                    if (!deviceExists)
                        _devCtrl.Add(new DeviceControl(list[list.Count - 1]));

                    Refresh();

                    // Subscribing after Refresh means the new device's own property changes only
                    // trigger refreshes from here on.
                    foreach (MidaBexDevice item in e.NewItems)
                        item.Subscribe(Item_PropertyChanged);
                    break;
                }
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                {
                    // Removes the single control at the removed device's index, relying on
                    // _devCtrl matching the device list's order; an index past the end is ignored.
                    if (e.OldStartingIndex < _devCtrl.Count)
                        _devCtrl.RemoveAt(e.OldStartingIndex);
                    Refresh();

                    foreach (MidaBexDevice item in e.OldItems)
                        item.Unsubscribe(Item_PropertyChanged);
                    break;
                }
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                {
                    // The list was cleared (logout, another group): the old devices' controls go
                    // with it, so a device listed again gets a new control.
                    foreach (DeviceControl control in _devCtrl)
                        control.Device.Unsubscribe(Item_PropertyChanged);
                    _devCtrl.Clear();
                    Refresh();
                    break;
                }
            }
        }

        /// <summary>
        /// Any property change on any device re-runs the whole filter and group sync.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is MidaBexDevice _)
                Refresh();
        }
        #endregion ICollectionView Trigger

        #region Settings GameTab Trigger
        /// <summary>
        /// Restores missing toggles: group names from index 1 on, skipping Unassigned, get a toggle
        /// only when no toggle has that name as its Content.
        /// </summary>
        public void Enable()
        {
            for (int i = 1; i < _groupNames.Count; i++)
            {
                bool exists = false;
                foreach (object child in groupFilter.Children)
                {
                    var ttb = (ToggleButton)child;
                    if (ttb.Content as string != _groupNames[i])
                        continue;
                    exists = true;
                    break;
                }

                if (!exists)
                    AddNewGroupToUI(_groupNames[i]);
            }
        }
        #endregion Settings GameTab Trigger

        #region List Management
        public void RefreshList()
        {
            bool exists = false;
            // First pass: each listed device either updates the matching control's IsOnline and
            // Status by Serial or gets a new control.
            for (int i = 0; i < DataManager.Instance.DeviceList.Count; i++)
            {
                exists = false;
                for (int j = 0; j < _devCtrl.Count; j++)
                {
                    if (_devCtrl[j].Device.Serial != DataManager.Instance.DeviceList[i].Serial)
                        continue;

                    _devCtrl[j].Device.IsOnline = DataManager.Instance.DeviceList[i].IsOnline;
                    _devCtrl[j].Device.Status = DataManager.Instance.DeviceList[i].Status;
                    exists = true;
                    break;
                }

                if (!exists)
                    _devCtrl.Add(new DeviceControl(DataManager.Instance.DeviceList[i]));
            }

            // Second pass walks backwards so RemoveAt doesn't shift indexes still to be visited;
            // e.g. controls A, B, C against devices A, C remove only B at index 1.
            for (int i = _devCtrl.Count - 1; i >= 0; i--)
            {
                // Make sure all of the control devices still have a device.
                exists = false;
                for (int j = 0; j < DataManager.Instance.DeviceList.Count; j++)
                {
                    if (_devCtrl[i].Device.Serial != DataManager.Instance.DeviceList[j].Serial)
                        continue;

                    exists = true;
                    break;
                }

                if (!exists)
                    _devCtrl.RemoveAt(i);
            }
        }
        #endregion List Management

        #region Pair List To Board
        private ICollectionView _source;
        public ICollectionView FilteredDeviceList
        {
            get
            {
                // Built once: the default view over _devCtrl, grouped by each control's Group
                // through GroupConverter, then filled by RefreshList.
                if (_source == null)
                {
                    _source = CollectionViewSource.GetDefaultView(_devCtrl);
                    _source.GroupDescriptions.Clear();
                    _source.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
                    (_source.GroupDescriptions[0] as PropertyGroupDescription).Converter =
                        new GroupConverter();

                    RefreshList();
                }

                // The predicate is assigned again on every get, including each call from Refresh.
                _source.Filter = delegate (object p)
                {
                    return FilterDeviceList((DeviceControl)p);
                };

                // The no-results text shows only when devices exist but none pass the filter; with
                // no devices at all it stays collapsed.
                NoSearchTextBlock.Visibility = _source.IsEmpty && _devCtrl.Count > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                    return _source;
            }
        }

        /// <summary>
        /// Only the first group with this name is removed.
        /// </summary>
        public void DeleteGroup(string name)
        {
            for (int i = 0; i < _groupNames.Count; i++)
            {
                if (_groupNames[i] != name)
                    continue;

                _groupNames.RemoveAt(i);
                _groups.RemoveAt(i);
                // Skips the toggle removal when toggle index i - 1 is past the end of groupFilter.
                if (i - 1 >= groupFilter.Children.Count)
                    break;

                // We have to use "i - 1" because the groupFilter doesn't have an entry for Unassigned
                groupFilter.Children.RemoveAt(i - 1);
                break;
            }
        }

        public void ChangeGroupName(string oldName, string newName)
        {
            for (int i = 0; i < _groupNames.Count; i++)
            {
                if (_groupNames[i] != oldName)
                    continue;

                // This first index is not shown in the filter, so subtract 1 for this
                if (i - 1 < groupFilter.Children.Count)
                    ((ToggleButton) groupFilter.Children[i - 1]).Content = newName;

                // Renames the Group of every control, not only the group's current members, so
                // filtered-out devices keep their group under the new name.
                foreach (DeviceControl control in _devCtrl)
                    if (control.Group == oldName)
                        control.Group = newName;

                _groupNames[i] = newName;

                for (int k = 0; k < _groups[i].Count; k++)
                    _groups[i][k].Group = newName;
                break;
            }
        }

        /// <summary>
        /// Use this to create a new group directly.
        /// The returned group must be added to the Groups list in topology canvas.
        /// </summary>
        public ObservableCollection<DeviceControl> CreateNewGroup(string name)
        {
            // The name and the collection are added at the same index; duplicate names are
            // allowed, but name lookups find the first.
            _groups.Add(new ObservableCollection<DeviceControl>());
            _groupNames.Add(name);

            // Unassigned doesn't require a toggle in the device filter 
            if (_groups.Count > 1)
                AddNewGroupToUI(_groupNames[_groupNames.Count - 1]);

            return _groups[_groups.Count - 1];
        }

        private void AddNewGroupToUI(string groupName)
        {
            // New group toggles start checked, so a new group is shown at once; a missing style
            // resource leaves the default style.
            ToggleButton ttb = new ToggleButton
            {
                IsChecked = true,
                Content = groupName,
                Style = (Style)TryFindResource("TickToggleButton")
            };
            // Clicks route to ToggleButton_Click, which for toggles inside groupFilter raises
            // OnGroupSelectionChanged.
            ttb.Click += ToggleButton_Click;
            groupFilter.Children.Add(ttb);
        }

        /// <summary>
        /// Searches the group collections, not _devCtrl, by reference to the device, so a device
        /// filtered out of every group returns null.
        /// </summary>
        public DeviceControl FindDevice(MidaBexDevice device)
        {
            for (int i = 0; i < _groups.Count; i++)
            for (int j = 0; j < _groups[i].Count; j++)
            {
                if (_groups[i][j].Device != device)
                    continue;
                return _groups[i][j];
            }
            return null;
        }

        public void RefreshGroup(int index)
        {
            // Nothing to sync before FilteredDeviceList has first been read.
            if (_source == null)
                return;

            // The default view over an ObservableCollection is a ListCollectionView, which exposes
            // Groups.
            ListCollectionView view = FilteredDeviceList as ListCollectionView;
            ObservableCollection<DeviceControl> group = _groups[index];
            GroupControl parent = null;
            // The GroupControl is found from the first member before the sync, so a group that was
            // empty, or Unassigned at index 0, gets no connection update.
            if (group.Count > 0 && index > 0)
                parent = UiUtils.FindParent<GroupControl>(group[0]);

            // No results or group, clear
            if (view.Groups.Count == 0)
            {
                group.Clear();
                parent?.UpdateVisualConnections(false);
                return;
            }

            // Matches the view group by name string, which GroupConverter produces from each
            // control's Group.
            var filterGroup = view.Groups
                .OfType<CollectionViewGroup>()
                .FirstOrDefault(g => g.Name.ToString() == _groupNames[index]);

            // No results found from the selected group, clear
            if (filterGroup == null)
            {
                group.Clear();
                    parent?.UpdateVisualConnections(false);
                return;
            }

            // Membership is synced in place rather than by replacing the collection, so bindings
            // to the returned group see single removes and adds.
            var items = filterGroup.Items.OfType<DeviceControl>().ToList();

            bool hasChanged = false;

            // Find the devices that aren't in the filter anymore
            for (int i = group.Count - 1; i >= 0; i--)
            {
                // Walks backwards so RemoveAt doesn't skip the next item.
                if (items.Contains(group[i]))
                    continue;

                group.RemoveAt(i);
                hasChanged = true;
            }

            // Find any new devices and add them to our group
            for (int i = 0; i < items.Count; i++)
            {
                if (group.Contains(items[i]))
                    continue;

                // New members are appended, so their order can differ from the view's order.
                group.Add(items[i]);
                hasChanged = true;
            }

            // Connections are redrawn only when membership actually changed.
            if (hasChanged)
                parent?.UpdateVisualConnections(false);
        }

        /// <summary>
        /// Syncs the Unassigned group at index 0 before returning it.
        /// </summary>
        public ObservableCollection<DeviceControl> GetUnassigned
        {
            get
            {
                RefreshGroup(0);
                return _groups[0];
            }
        }
        #endregion Pair List To Board

        #region Helper Functions
        public bool FilterDeviceList(DeviceControl devCtrl)
        {
            MidaBexDevice dev = devCtrl.Device;
            // A device must pass all three checks; evaluation stops at the first that fails.
            return _filterHelper.FilterUsingState(dev) &&
                   _filterHelper.FilterUsingType(dev)  &&
                   _filterHelper.FilterUsingSearchBar(dev);
        }

        public void Refresh()
        {
            // Causes our ICollectionView to re-evaluate our predicate
            FilteredDeviceList.Refresh();

            // Every group, Unassigned included, is re-synced after the view re-filters.
            for (int i = 0; i < _groups.Count; i++)
                RefreshGroup(i);

            // Only the state counts go through _refreshDebouncer; filtering and group sync happen
            // at once.
            _refreshDebouncer.DebounceUI(() =>
            {
                _filterHelper.UpdateDeviceStateCounts();
            });
        }

        private void SearchBarDeviceName_TextChanged(object sender, TextChangedEventArgs e)
        {
            Refresh();
            UpdateFilterText();
        }

        /// <summary>
        /// Filters count as default when every type entry is on and no status or group toggle is
        /// explicitly unchecked; a null IsChecked counts as on.
        /// </summary>
        private void UpdateFilterText()
        {
            bool globalFilterReset = true;
            bool groupFilterReset = true;
            bool statusFilterReset = true;

            foreach (Tuple<bool, string> item in _filterViewModel.FilterTypes)
            {
                if (!item.Item1)
                {
                    globalFilterReset = false;
                    break;
                }
            }

            // The null checks let this run before the named XAML elements exist.
            if (statusFilter != null)
            {
                for (int i = 0; i < statusFilter.Children.Count; i++)
                {
                    bool? isChecked = ((ToggleButton)statusFilter.Children[i]).IsChecked;
                    if (isChecked != false)
                        continue;

                    statusFilterReset = false;
                    break;
                }
            }

            if (groupFilter != null)
            {
                for (int i = 0; i < groupFilter.Children.Count; i++)
                {
                    bool? isChecked = ((ToggleButton)groupFilter.Children[i]).IsChecked;
                    if (isChecked != false)
                        continue;

                    groupFilterReset = false;
                    break;
                }
            }

            // Name is empty and filters are on default?
            _isFilterActive = SearchBarDeviceName.Text != "" || !globalFilterReset ||
                              !groupFilterReset || !statusFilterReset;

            // Example: empty search text but one group toggle unchecked makes groupFilterReset
            // false, so FiltersEnabled reads "Active".
            OnPropertyChanged("FiltersEnabled");
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized)
                return;

            // Avoid a group filter dependency loop
            if (sender != groupFilter)
                Refresh();

            UpdateFilterText();
        }

        public void Reset()
        {
            // The click handler ignores its sender and event arguments, so nulls are accepted.
            ResetButton_Click(null, null);
        }

        // One time saver method for quick recalling a previous filter.
        public void SaveFilters()
        {
            _nameFilterSaver = SearchBarDeviceName.Text;
            _typeFilterSaver.Clear();
            _groupFilterSaver.Clear();
            _statusFilterSaver.Clear();

            foreach (Tuple<bool, string> item in _filterViewModel.FilterTypes)
                _typeFilterSaver.Add(item.Item1);

            // Status values are stored in the order Active, Online, Offline, which LoadFilters
            // reads back by index.
            _statusFilterSaver.Add(_filterViewModel.IsActive);
            _statusFilterSaver.Add(_filterViewModel.IsOnline);
            _statusFilterSaver.Add(_filterViewModel.IsOffline);

            // Group toggles are saved by position, with an indeterminate toggle saved as false.
            for (int i = 0; i < groupFilter.Children.Count; i++)
                _groupFilterSaver.Add(((ToggleButton)groupFilter.Children[i]).IsChecked.GetValueOrDefault());
        }

        private void SetFilterValue(ToggleButton toggleButton, bool value)
        {
            // Setting IsChecked in code does not raise Click, so ToggleButton_Click does not run;
            // callers refresh the groups themselves.
            toggleButton.IsChecked = value;
        }

        /// <summary>
        /// SaveFilters must have run first, or the saver lists are empty and indexing throws. Type
        /// indexes 0 to 5 assume FilterTypes yields Audio, Data, Decoder, Encoder, Headset,
        /// Software in that order. Group toggles added since the save keep their current state.
        /// </summary>
        public void LoadFilters()
        {
            SearchBarDeviceName.Text = _nameFilterSaver;
            _filterViewModel.IsAudioSelected = _typeFilterSaver[0];
            _filterViewModel.IsDataSelected = _typeFilterSaver[1];
            _filterViewModel.IsDecoderSelected = _typeFilterSaver[2];
            _filterViewModel.IsEncoderSelected = _typeFilterSaver[3];
            _filterViewModel.IsHeadsetSelected = _typeFilterSaver[4];
            _filterViewModel.IsSoftwareSelected = _typeFilterSaver[5];
            _filterViewModel.IsActive = _statusFilterSaver[0];
            _filterViewModel.IsOnline = _statusFilterSaver[1];
            _filterViewModel.IsOffline = _statusFilterSaver[2];

            // Restored by position, bounded by both counts; a group deleted after the save shifts
            // later saved states onto the next toggles.
            for (int i = 0; i < groupFilter.Children.Count && i < _groupFilterSaver.Count; i++)
                SetFilterValue((ToggleButton)groupFilter.Children[i], _groupFilterSaver[i]);

            for (int i = 0; i < _groups.Count; i++)
                RefreshGroup(i);

            // UpdateFilterText recomputes _isFilterActive from the restored settings and already
            // raises FiltersEnabled.
            UpdateFilterText();

            OnPropertyChanged("FiltersEnabled");
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            SearchBarDeviceName.Text = "";
            _filterViewModel.IsAudioSelected = true;
            _filterViewModel.IsDataSelected = true;
            _filterViewModel.IsDecoderSelected = true;
            _filterViewModel.IsEncoderSelected = true;
            _filterViewModel.IsHeadsetSelected = true;
            _filterViewModel.IsSoftwareSelected = true;
            _filterViewModel.IsActive = true;
            _filterViewModel.IsOnline = true;
            _filterViewModel.IsOffline = true;

            // Every group toggle is turned back on, which does not raise Click.
            for (int i = 0; i < groupFilter.Children.Count; i++)
            {
                ToggleButton child = (ToggleButton) groupFilter.Children[i];
                SetFilterValue(child, true);
            }

            for (int i = 0; i < _groups.Count; i++)
                RefreshGroup(i);

            // Set directly because every filter was just returned to its default.
            _isFilterActive = false;
            OnPropertyChanged("FiltersEnabled");
            // Hands groupFilter to listeners so they can re-read the now all-checked group
            // toggles.
            OnGroupSelectionChanged(groupFilter);
        }

        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized)
                return;

            ToggleButton button = sender as ToggleButton;
            if (button != null)
            {
                // Status and type toggles change the filter predicate and need a full Refresh;
                // group toggles don't enter the predicate, so listeners handle them through
                // OnGroupSelectionChanged.
                if (button.Parent != groupFilter)
                {
                    Refresh();
                }
                else
                {
                    _filterHelper.UpdateDeviceStateCounts();
                    OnGroupSelectionChanged(groupFilter);
                }
            }

            UpdateFilterText();
        }
        #endregion Helper Functions


        #region Footer Checkbox
        private void Checkbox_Checked(object sender, RoutedEventArgs e)
        {
            // Only the device IP checkbox is handled here.
            if (sender != DeviceIpsCheckbox)
                return;

            // An indeterminate state counts as unchecked, so it clears the IPs.
            if (DeviceIpsCheckbox.IsChecked.GetValueOrDefault())
            {
                ServerProtocol.RequestDeviceIps();
            }
            else
            {
                // Clears Ip on every device in the shared list.
                foreach (MidaBexDevice device in DataManager.Instance.DeviceList)
                    device.Ip = "";
            }
        }
        #endregion Footer Checkbox


        /// <summary>
        /// Hands each control's Group string to the view's grouping unchanged.
        /// </summary>
        private class GroupConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // For some reason, when converting some searches converts to { DeviceControl }
                return ((string)value).ToString();
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // The grouping only reads values, so converting back is not supported.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Listeners receive the groupFilter panel so they can read each group toggle's state.
        /// </summary>
        public delegate void GroupSelectionChangedEventHandler(WrapPanel parent);
    }
}
