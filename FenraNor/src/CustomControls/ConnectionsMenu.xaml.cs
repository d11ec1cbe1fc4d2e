/*
 * Drives a WPF canvas where devices are sorted into named groups under switchable presets. Around
 * it sit a shared list of unassigned devices, a pannable and zoomable view held in the mt matrix,
 * a minimap and a device settings side panel. The static PresetModel.SelectedPreset is state
 * shared by nearly every method here. SelectPreset rebuilds the canvas, the filter control and the
 * unassigned list around it whenever the selection changes. Presets are first read by LoadPresets
 * when Enable calls Load. Edits from dialogs, drag and drop, panning and zooming call
 * SaveOnInactivity, which hands Save to a debouncer; Save passes every preset through SelectPreset
 * before writing them all.
 */
using FenraNor.JsonLoaders;
using FenraNor.Utilities;
using FenraNor.Windows;
using FenraNorLib;
using PhoneNumbers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FenraNor.CustomControls
{
  /// <summary>
  /// Interaction logic for ConnectionsMenu.xaml
  /// </summary>
  public partial class ConnectionsMenu : UserControl, INotifyPropertyChanged
  {
    // Variables.
    public delegate void ToggleButtonClickEventHandler(object sender, RoutedEventArgs e);
    /// <summary>
    /// Starts with an empty handler so raising the event never finds it null, even with no
    /// subscribers.
    /// </summary>
    public event ToggleButtonClickEventHandler ToggleButtonTriggered = delegate { };
    /// <summary>
    /// Presets shown in SelectPresetCombobox, which the constructor binds to this list; list order
    /// is the combobox index order that SelectPreset and CreatePreset rely on.
    /// </summary>
    private ObservableCollection<PresetModel> _listPresets = new ObservableCollection<PresetModel>();

    // Dragging variables.
    public DragDropDeviceControl DragDropDeviceControl;
    /// <summary>
    /// One ListBox shared by every preset: SelectPreset rebinds its ItemsSource and moves it into
    /// the selected preset's UnassignedDevicesParent.
    /// </summary>
    public ListBox UnassignedDevicesList;
    /// <summary>
    /// Device control last pressed or restored. SaveOnInactivity uses it to reselect the device
    /// after Save, because SelectPreset clears device selection; HideSidePanel resets it to null.
    /// </summary>
    private DeviceControl _selectedDeviceControl = null;

    // Combobox variables.
    private bool _isManuallySelectingPreset = false;

    // Connections map.
    // Zoom
    private readonly TouchMoveZoom _touchZoom = new TouchMoveZoom();

    // Event life variables.
    private bool _hasLoaded = false;
    /// <summary>
    /// Built with 5000; SaveOnInactivity passes each save request from edits, pans and zooms to it.
    /// </summary>
    private Debouncer _presetsSavingDebouncer = new Debouncer(5000);
    /// <summary>
    /// Receives the final UpdateOnLoaded call that LoadPresets makes after a successful load.
    /// </summary>
    private Debouncer _loadDebouncer = new Debouncer(500);

    // Group creation mouse location.
    private Point _mousePositionOnGroupCreation = new Point(0.0, 0.0);

    // Pan & Zoom variables.
    // Pan
    private Point _lastPosition = new Point(0.0, 0.0);
    /// <summary>
    /// True between a left press on the canvas and its release; GroupParent_MouseMove pans only
    /// while it is set.
    /// </summary>
    private bool _isBeingDragged;
    /// <summary>
    /// Scale factor per wheel or touch step: 1.02 to zoom in, 1/1.02 (about 0.980) to zoom out.
    /// </summary>
    private readonly float _zoomValue = 1.02f;

    // View Layout properties.
    public event PropertyChangedEventHandler PropertyChanged;

    public ConnectionsMenu()
    {
      InitializeComponent();
      // The unassigned list is built in code so it can be moved between presets' filter panels;
      // ApplyDragAndDropStyle replaces its container style at the end of the constructor.
      UnassignedDevicesList = new ListBox
      {
        MinHeight = 50,
        ItemContainerStyle = (Style)TryFindResource("TickToggleButton"),
        Style = (Style)TryFindResource("SmoothScrollListBox")
      };
      DataContext = CustomConnectionsMenu;
      UnassignedDevicesList.Drop += DevicesList_Drop;
      // An ObservableCollection source means presets added or removed later appear in the combobox
      // without rebinding.
      SelectPresetCombobox.ItemsSource = _listPresets;

      if (UnassignedDevicesList.ItemsSource != null) UnassignedDevicesList.Items.Clear();

      // DragDropDeviceControl must exist before ApplyDragAndDropStyle, which asks it for the item
      // style. It receives the unassigned list, the canvas grid and SaveOnInactivity as a
      // callback.
      DragDropDeviceControl = new DragDropDeviceControl(UnassignedDevicesList, GroupParent, SaveOnInactivity);
      DragDropDeviceControl.DeleteMenuEvent += ContextMenu_MouseRightButtonDown;
      // Lets the drag-drop logic ask whether the settings panel is currently visible.
      DragDropDeviceControl.OnIsSettingsVisible += DragDropDeviceControl_OnIsSettingsVisible;
      ApplyDragAndDropStyle(UnassignedDevicesList);
    }

    /// <summary>
    /// Detaches, when the finalizer runs, the handlers that the constructor attached.
    /// </summary>
    ~ConnectionsMenu()
    {
      UnassignedDevicesList.Drop -= DevicesList_Drop;
      DragDropDeviceControl.DeleteMenuEvent -= ContextMenu_MouseRightButtonDown;
      DragDropDeviceControl.OnIsSettingsVisible -= DragDropDeviceControl_OnIsSettingsVisible;
    }

    /// <summary>
    /// A settings panel that cannot be found counts as not visible; GetSettingsPanel logs a warning
    /// in that case.
    /// </summary>
    private bool DragDropDeviceControl_OnIsSettingsVisible()
    {
      var settings = GetSettingsPanel();
      return settings != null && settings.Visibility == Visibility.Visible;
    }

    /// <summary>
    /// Resets _hasLoaded so the next Load reads presets from storage again instead of only
    /// refreshing, and disposes every preset.
    /// </summary>
    public void Destroy()
    {
      _hasLoaded = false;
      ClearPresets();
    }

    /// <summary>
    /// Disposes each preset before emptying the list. LoadPresets calls this first so old presets
    /// are not kept beside the rebuilt ones.
    /// </summary>
    private void ClearPresets()
    {
      foreach (var preset in _listPresets)
        preset.Dispose();
      _listPresets.Clear();
    }

    /// <summary>
    /// Declared async void, so callers such as Enable continue before the first LoadPresets
    /// finishes. The first call loads presets; later calls only refresh the selected preset's lists
    /// and connections.
    /// </summary>
    private async void Load()
    {
      if (_hasLoaded)
      {
        UpdateOnLoaded();
        return;
      }

      _hasLoaded = true;
      await LoadPresets();
    }

    /// <summary>
    /// Refreshes the selected preset's device filter lists and points the shared unassigned list at
    /// its unassigned collection. It then lays out the canvas before redrawing connections.
    /// PresetModel.SelectedPreset must be set.
    /// </summary>
    private void UpdateOnLoaded()
    {
      PresetModel.SelectedPreset.DeviceFilterCtrl.RefreshList();
      PresetModel.SelectedPreset.DeviceFilterCtrl.FilteredDeviceList.Refresh();

      UnassignedDevicesList.ItemsSource = PresetModel.SelectedPreset.DeviceFilterCtrl.GetUnassigned;
      GroupParent.UpdateLayout();
      PresetModel.SelectedPreset.RefreshConnections();
    }
    /// <summary>
    /// Receives filter toggles from any preset's filter control but acts only on the selected
    /// preset's group filter panel. Every child of that panel must be a ToggleButton with string
    /// Content, or the casts throw. Canvas groups whose GroupName equals a toggle's text follow its
    /// state: with an unchecked toggle "A", a group named "A" is collapsed.
    /// </summary>
    private void GroupFilter_SelectionChanged(Panel parent)
    {
      if (parent != PresetModel.SelectedPreset.DeviceFilterCtrl.groupFilter)
        return;

      // Update filter visibility.
      for (var i = 0; i < parent.Children.Count; i++)
      {
        string filter = (string)((ToggleButton)parent.Children[i]).Content;
        bool isChecked = ((ToggleButton)parent.Children[i]).IsChecked ?? false;

        // Loop through child elements
        for (var j = 0; j < GroupParent.Children.Count; j++)
          if (GroupParent.Children[j] is GroupControl control)
            if (control.GroupName == filter)
              control.Visibility = isChecked ? Visibility.Visible : Visibility.Collapsed;
      }

      // Update canvas connections
      PresetModel.SelectedPreset.RefreshConnections();
    }

    /// <summary>
    /// Creates a group for the selected preset: binds its device list to a new collection from the
    /// filter control, wires context-menu, drop and drag-style handling, and makes it the preset's
    /// SelectedGroup. It does not place the group on the canvas; callers add it to GroupParent and,
    /// where needed, to the minimap. With a null name the GroupControl keeps its own default name.
    /// </summary>
    private GroupControl CreateGroup(String name = null)
    {
      var group = new GroupControl(SaveOnInactivity);
      if (name != null) group.GroupName = name;
      if (group.GroupDeviceList.ItemsSource == null)
        group.GroupDeviceList.ItemsSource = PresetModel.SelectedPreset.DeviceFilterCtrl.CreateNewGroup(group.GroupName);
      else
        group.GroupDeviceList.Items.Clear();

      group.Initialize();
      group.MouseRightButtonDown += ContextMenu_MouseRightButtonDown;
      group.GroupDeviceList.Drop += DevicesList_Drop;
      ApplyDragAndDropStyle(group.GroupDeviceList);

      PresetModel.SelectedPreset.ListGroups.Add(group);
      PresetModel.SelectedPreset.SelectedGroup = group;

      return group;
    }

    /// <summary>
    /// Prepares the menu each time it is shown. It clears device selection and the settings panel's
    /// device, then forces the minimap closed by unchecking MapToggle and running its click handler
    /// directly. Finally it loads or refreshes presets.
    /// </summary>
    public void Enable()
    {
      UnselectDevice();
      var holder = GetSettingsPanel();
      if (holder != null) holder.SelectedDevice = null;
      MapToggle.IsChecked = false;
      MapToggle_Click(null, null);
      Load();

      // Clears any stale right-click position, so a group created next without a right click gets
      // a random location.
      _mousePositionOnGroupCreation = new Point(0.0, 0.0);

      // When nothing is selected, index 0 is chosen with the guard flag set, so
      // SelectPresetCombobox_SelectionChanged does not run SelectPreset again.
      if (SelectPresetCombobox.SelectedIndex == -1 ||
        SelectPresetCombobox.Items.Count < SelectPresetCombobox.SelectedIndex)
      {
        _isManuallySelectingPreset = true;
        SelectPresetCombobox.SelectedIndex = 0;
        _isManuallySelectingPreset = false;
      }
    }

    /// <summary>
    /// Reloads presets from storage and saves them back. It then disposes them and clears
    /// DataManager's device list and group key, so the next Enable loads from scratch.
    /// </summary>
    public async System.Threading.Tasks.Task SaveWithLoadAsync()
    {
      await LoadPresets();
      Save();
      Destroy();
      DataManager.Instance.ClearDeviceList();
      DataManager.Instance.GroupKey = "";
    }

    /// <summary>
    /// Rebuilds every preset from storage. If loading fails or returns nothing, one empty preset is
    /// created. Otherwise each stored preset is created, selected and filled with its groups and
    /// device assignments, and the preset stored as selected is reselected at the end.
    /// </summary>
    public async System.Threading.Tasks.Task LoadPresets()
    {
      ClearPresets();

      var presets = new List<PresetXmlElement>();
      // The loader fills presets in place and returns whether it succeeded.
      var loadPresetsSuccess = await UserPresetsLoaderPerGroup.LoadPresets(presets);

      // CreatePreset also makes the new preset PresetModel.SelectedPreset, so the code after this
      // branch always finds a selected preset.
      if (presets == null || presets.Count == 0 || !loadPresetsSuccess)
      {
        CreatePreset();
      }
      else
      {
        PresetModel selectedPreset = null;
        for (var i = 0; i < presets.Count; i++)
        {
          // CreatePreset appends the preset and makes it PresetModel.SelectedPreset, which
          // CreateGroup below depends on.
          var preset = CreatePreset();
          preset.PresetName = presets[i].Name;

          // Reference comparison with the stored selection; the match is remembered and selected
          // once all presets are built.
          if (PresetXmlElement.SelectedPreset == presets[i] && PresetXmlElement.SelectedPreset != null)
            selectedPreset = preset;

          // Selecting now clears the canvas and moves the shared unassigned list to this preset.
          // The groups below therefore land on this preset's canvas, and devices are looked up in
          // its unassigned list.
          SelectPreset(preset);

          for (var j = 0; j < presets[i].ListGroups.Count; j++)
          {
            var group = CreateGroup(presets[i].ListGroups[j].Name);
            AddToCanvasWithZIndex(group, 4);
            group.UpdateLocation(presets[i].ListGroups[j].X, presets[i].ListGroups[j].Y);
            // Devices are matched by serial: each stored serial in the group is compared with
            // every unassigned device, and each match gets the new group's name as its Group.
            for (var k = 0; k < presets[i].ListGroups[j].ListDevices.Count; k++)
            {
              for (int l = PresetModel.SelectedPreset.DeviceFilterCtrl.GetUnassigned.Count - 1; l >= 0; l--)
              {
                var device = PresetModel.SelectedPreset.DeviceFilterCtrl.GetUnassigned[l];
                if (presets[i].ListGroups[j].ListDevices[k] == device.Device.Serial)
                  device.Group = group.GroupName;
              }
            }
          }
          // Refresh.
          preset.RefreshConnections();
        }

        // Without a stored selection, the last preset built stays selected.
        if (selectedPreset != null) SelectPreset(selectedPreset);
      }

      // Update Zoom level immediately.
      PresetModel.SelectedPreset.DeviceFilterCtrl.ZoomLevel = PresetXmlElement.Scale;

      // Set map location
      var matrix = System.Windows.Media.Matrix.Identity;
      // Restores the saved view. Only M11 and M22 of the scaled matrix survive, because the next
      // line replaces its offsets with ViewLocation. The result has scale Scale and offset
      // ViewLocation, the same values Save reads back from mt.
      matrix.Translate(PresetXmlElement.ViewLocation.X, PresetXmlElement.ViewLocation.Y);
      matrix.ScaleAtPrepend(PresetXmlElement.Scale, PresetXmlElement.Scale, PresetXmlElement.ViewLocation.X, PresetXmlElement.ViewLocation.Y);
      matrix = new System.Windows.Media.Matrix(matrix.M11, 0, 0, matrix.M22, PresetXmlElement.ViewLocation.X, PresetXmlElement.ViewLocation.Y);
      mt.Matrix = matrix;

      // After a successful load the final refresh goes through _loadDebouncer. After a failure,
      // the empty preset is selected again and refreshed at once.
      if (loadPresetsSuccess)
      {
        PresetModel.SelectedPreset.DeviceFilterCtrl.Refresh();
        LeftBarParent.IsExpanded = true;
        _loadDebouncer.DebounceUI(() => UpdateOnLoaded());
      }
      else
      {
        SelectPreset(PresetModel.SelectedPreset);
        UpdateOnLoaded();
        LeftBarParent.IsExpanded = true;
      }
    }

    /// <summary>
    /// Builds a preset on GroupParent, subscribes to its group-filter changes, appends it and makes
    /// it selected. The combobox index changes with _isManuallySelectingPreset set, so the
    /// selection handler skips SelectPreset; callers call SelectPreset themselves when the canvas
    /// must change.
    /// </summary>
    private PresetModel CreatePreset()
    {
      var createdPreset = new PresetModel(GroupParent);
      createdPreset.Initialize();
      createdPreset.DeviceFilterCtrl.OnGroupSelectionChanged += GroupFilter_SelectionChanged;

      _isManuallySelectingPreset = true;
      _listPresets.Add(createdPreset);
      PresetModel.SelectedPreset = createdPreset;
      SelectPresetCombobox.SelectedIndex = _listPresets.Count - 1;
      _isManuallySelectingPreset = false;

      return createdPreset;
    }

    /// <summary>
    /// Makes a preset current and rebuilds the whole view around it: combobox index, canvas groups,
    /// minimap rectangles, device filter control, shared unassigned list, label bindings and a
    /// closed settings column. Save also calls it for each preset in turn.
    /// </summary>
    private void SelectPreset(PresetModel presetToSelect)
    {
      PresetModel.SelectedPreset = presetToSelect;
      // Preset combobox.
      for (var i = 0; i < _listPresets.Count; i++)
      {
        if (PresetModel.SelectedPreset == _listPresets[i])
        {
          _isManuallySelectingPreset = true;
          SelectPresetCombobox.SelectedIndex = i;
          _isManuallySelectingPreset = false;
          break;
        }
      }

      // Group parent.
      GroupParent.Children.Clear();

      // MapViewParent.
      for (int i = mapViewCanvas.Children.Count - 1; i >= 1; i--)
        mapViewCanvas.Children.RemoveAt(i);

      // The loop above removed every minimap child except the first. Each group of the preset is
      // re-added at z-index 4 with its minimap rectangle, and its current canvas position is
      // passed back through UpdateLocation.
      foreach (var group in PresetModel.SelectedPreset.ListGroups)
      {
        AddToCanvasWithZIndex(group, 4);
        mapViewCanvas.Children.Add(group.MapViewRect);
        group.UpdateLocation(Canvas.GetLeft(group), Canvas.GetTop(group));
      }

      // Filters are saved, reset and loaded again around clearing and redrawing the visual
      // connections.
      presetToSelect.DeviceFilterCtrl.SaveFilters();
      presetToSelect.DeviceFilterCtrl.Reset();
      presetToSelect.VisualConnections.Clear();
      presetToSelect.RefreshConnections();
      presetToSelect.DeviceFilterCtrl.LoadFilters();

      // Only the first DeviceFilterControl found is removed before the selected preset's control
      // is added.
      for (int i = 0; i < DeviceFilterParent.Children.Count; i++)
      {
        if (DeviceFilterParent.Children[i] is DeviceFilterControl)
        {
          DeviceFilterParent.Children.RemoveAt(i);
          break;
        }
      }

      DeviceFilterParent.Children.Add(PresetModel.SelectedPreset.DeviceFilterCtrl);
      UnassignedDevicesList.ItemsSource = PresetModel.SelectedPreset.DeviceFilterCtrl.GetUnassigned;

      // Unassigned parent.
      if (UnassignedDevicesList.Parent != null)
        (UnassignedDevicesList.Parent as Panel).Children.Remove(UnassignedDevicesList);

      // A WPF element can belong to only one panel, which is why the shared list is removed from
      // its previous parent just above.
      PresetModel.SelectedPreset.DeviceFilterCtrl.UnassignedDevicesParent.Children.Add(UnassignedDevicesList);

      // Other variables.
      PresetModel.SelectedPreset.DeviceFilterCtrl.Refresh();
      RefreshFilter();

      // Bindings are set again on every selection, because their Source is the selected preset's
      // own filter control.
      Binding filtersBinding = new Binding("FiltersEnabled") { Source = PresetModel.SelectedPreset.DeviceFilterCtrl };
      BindingOperations.SetBinding(FilterActiveLabel, ContentProperty, filtersBinding);

      Binding zoomLevelBinding = new Binding("CanvasZoomLevel") { Source = PresetModel.SelectedPreset.DeviceFilterCtrl };
      BindingOperations.SetBinding(ZoomLabel, ContentProperty, zoomLevelBinding);

      // Closing the settings column and hiding the panel here means a preset switch always starts
      // with no device shown.
      settingsColumnSeparator.Width = new GridLength(0);
      settingsColumn.Width = new GridLength(0);

      var holder = GetSettingsPanel();
      if (holder != null) holder.Visibility = Visibility.Hidden;

      UnselectDevice();

      GroupParent.UpdateLayout();
      presetToSelect.RefreshConnections();
    }

    /// <summary>
    /// Takes the item style from DragDropDeviceControl and adds a PreviewMouseLeftButtonDown
    /// setter, so pressing a device item also runs DeviceControl_PreviewMouseLeftButtonDown for
    /// selection.
    /// </summary>
    private void ApplyDragAndDropStyle(ListBox listBox)
    {
      var itemStyle = DragDropDeviceControl.CreateListBoxItemStyle(listBox);
      itemStyle.Setters.Add(new EventSetter(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(DeviceControl_PreviewMouseLeftButtonDown)));
      listBox.ItemContainerStyle = itemStyle;
    }

    /// <summary>
    /// Collapses the settings column and asks the drag-drop logic to deselect devices; the settings
    /// panel's SelectedDevice is left unchanged.
    /// </summary>
    public void UnselectDevice()
    {
      settingsColumnSeparator.Width = new GridLength(0);
      settingsColumn.Width = new GridLength(0);
      DragDropDeviceControl.UnselectDevices(null);
    }

    /// <summary>
    /// Shows a device's settings, and does nothing when there is no settings panel. A newly chosen
    /// device opens the panel and its connections section, and device info is requested on every
    /// call. An offline device closes the side panel through HideSidePanel, which also clears the
    /// selection; an online device gets a 380-pixel settings column.
    /// </summary>
    private void SelectDevice(MidaBexDevice device)
    {
      var holder = GetSettingsPanel();
      if (holder == null) return;

      // Set selected device.
      if (holder.SelectedDevice != device)
      {
        holder.SelectedDevice = device;
        holder.DeviceCard.ConnectionsParent.IsExpanded = true;
        holder.OpenSettings();
      }

      // Request info.
      CSEngine.Instance.RequestDeviceInfo(device, false);

      // Refresh filter
      RefreshFilter();

      // Show Side Panel.
      if (!holder.SelectedDevice.IsOnline)
      {
        HideSidePanel();
        return;
      }

      settingsColumnSeparator.Width = new GridLength(1);
      settingsColumn.Width = new GridLength(380, GridUnitType.Pixel);
      holder.Visibility = Visibility.Visible;
      holder.SelectedDevice = device;
      holder.ConfigurePreviousPage(HideSidePanel, "Close");
    }

    /// <summary>
    /// Enables and shows the selected preset's filter control, but only when a settings panel
    /// exists.
    /// </summary>
    private void RefreshFilter()
    {
      var holder = GetSettingsPanel();
      if (holder != null) Filter(PresetModel.SelectedPreset.DeviceFilterCtrl, holder);
    }

    /// <summary>
    /// Closes the side panel: both columns go to zero width, the panel shows no device, and the
    /// remembered device control is deselected and forgotten.
    /// </summary>
    private void HideSidePanel()
    {
      settingsColumnSeparator.Width = new GridLength(0);
      settingsColumn.Width = new GridLength(0);

      var holder = GetSettingsPanel();
      if (holder != null)
      {
        holder.SelectedDevice = null;
        holder.Visibility = Visibility.Hidden;
      }

      if (_selectedDeviceControl != null)
      {
        DragDropDeviceControl.UnselectDevices(null);
        _selectedDeviceControl.IsSelected = false;
        _selectedDeviceControl = null;
      }
    }

    /// <summary>
    /// Runs before a device list item handles the press, and only in the two-child layout that
    /// GetSettingsPanel expects. The pressed control is remembered even when the press lands on the
    /// drag handle. A press directly on a Border named DragConnectionParent never selects. A press
    /// inside one selects only when the settings panel is present and not collapsed.
    /// </summary>
    private void DeviceControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (DeviceInfoParent.Children.Count != 2) return;

      var item = sender as ListBoxItem;
      if (item == null) return;

      var deviceControl = item.Content as DeviceControl;
      _selectedDeviceControl = deviceControl;

      if (e.OriginalSource is Border border && border.Name == "DragConnectionParent") return;

      var labelClicked = UiUtils.FindParent<Border>(e.OriginalSource as DependencyObject);
      var settingsPanel = GetSettingsPanel();
      if (labelClicked != null && labelClicked.Name == "DragConnectionParent" &&
        (settingsPanel == null || settingsPanel.Visibility == Visibility.Collapsed))
        return;

      SelectDevice(deviceControl?.Device);
    }

    /// <summary>
    /// Returns the group location with the shortest distance to the
    /// closest points.
    /// </summary>
    private Point ChooseGroupLocation(GroupControl group)
    {
      Point location = new Point();

      // Tries random positions inside the visible part of the canvas, in untransformed canvas
      // coordinates, until a 260x80 rectangle overlaps no GroupControl or 2 seconds pass. After
      // the timeout the last position tried is returned even if it overlaps.
      var rand = new Random();

      Rect groupArea;
      bool validArea = false;

      var groupSize = new Size(260, 80);
      var startTime = DateTime.Now;

      // Visible range taken back out of the view transform. The left edge is -OffsetX/M11, and the
      // right limit is the visible width divided by M11 past that edge, minus the group width.
      // With OffsetX -200, M11 2 and width 1000, xt is 100 and xw is 100 + 500 - 260 = 340, so X
      // is drawn from 100 to 339.
      int xt = (int)(-1 * mt.Matrix.OffsetX / mt.Matrix.M11);
      int xw = (int)(GroupParent.DesiredSize.Width / mt.Matrix.M11 + xt - groupSize.Width);

      int yt = (int)(-1 * mt.Matrix.OffsetY / mt.Matrix.M22);
      int yw = (int)(GroupParent.DesiredSize.Height / mt.Matrix.M22 + yt - groupSize.Height);

      // Min and Max keep each range ordered when the visible area is smaller than a group and xw
      // falls below xt.
      do
      {
        // Random location in the canvas to add.
        // Try to fill the next area with groups.
        // Needs to use positions relative to the transform mt.

        groupArea = new Rect(
          rand.Next(Math.Min(xt, xw), Math.Max(xt, xw)),
          rand.Next(Math.Min(yt, yw), Math.Max(yt, yw)),
          groupSize.Width, groupSize.Height
        );

        validArea = true;

        // Only GroupControl children take part in the overlap check; other children of GroupParent
        // are ignored.
        for (int i = 0; i < GroupParent.Children.Count; i++)
        {
          if (GroupParent.Children[i] is GroupControl && (GroupParent.Children[i] as GroupControl).IntersectsWith(groupArea))
          {
            validArea = false;
            break;
          }
        }
      } while (!((DateTime.Now - startTime).TotalMilliseconds > 2000) && !validArea);

      location.X = groupArea.X;
      location.Y = groupArea.Y;

      return location;
    }

    /// <summary>
    /// Deletes PresetModel.SelectedPreset.SelectedGroup, which the group context menu sets, after a
    /// yes answer. Closing the dialog without a result, or answering no, changes nothing.
    /// </summary>
    private void PromptDeleteGroup(object sender, RoutedEventArgs e)
    {
      var group = PresetModel.SelectedPreset.SelectedGroup;
      var popup = new GenericPopup(GenericPopup.PopupType.QUESTION)
      {
        Question = "Delete Group",
        Message = "Are you sure you want to delete \"" + group.GroupName + "\" group?",
        Owner = MainWindow.Instance
      };
      popup.ShowDialog();
      if (popup.DialogResult.HasValue)
      {
        if (popup.DialogResult.Value)
        {
          // The group leaves the preset and loses the handlers CreateGroup attached. It is also
          // taken off the canvas and minimap before its devices move back.
          PresetModel.SelectedPreset.ListGroups.Remove(group);
          group.MouseRightButtonDown -= ContextMenu_MouseRightButtonDown;
          group.GroupDeviceList.Drop -= DevicesList_Drop;
          PresetModel.SelectedPreset.SelectedGroup = null;

          // Remove group from canvas.
          GroupParent.Children.Remove(group);
          if (mapViewCanvas.Children.Contains(group.MapViewRect))
            mapViewCanvas.Children.Remove(group.MapViewRect);

          // Move devices to original list and delete group.
          var groupList = group.GroupDeviceList.ItemsSource as ObservableCollection<DeviceControl>;
          // Every device in the group is marked Unassigned and appended to the shared unassigned
          // collection, and then the group's collection is emptied. Both ItemsSources must be
          // ObservableCollection<DeviceControl>.
          var unassignedList = UnassignedDevicesList.ItemsSource as ObservableCollection<DeviceControl>;

          for (var i = 0; i < groupList.Count; i++)
          {
            groupList[i].Group = GroupControl.Unassigned;
            unassignedList.Add(groupList[i]);
          }
          groupList.Clear();

          // The filter control drops the group name, then filter views and connections are
          // refreshed and a save is scheduled.
          PresetModel.SelectedPreset.DeviceFilterCtrl.DeleteGroup(group.GroupName);
          PresetModel.SelectedPreset.DeviceFilterCtrl.Refresh();
          // Refresh.
          PresetModel.SelectedPreset.RefreshConnections();
          SaveOnInactivity();
        }
      }
    }

    /// <summary>
    /// Deletes the selected preset after confirmation. Each of its groups is emptied into the
    /// unassigned list, removed from the filter control, canvas and minimap, and unhooked, as
    /// PromptDeleteGroup does for one group. The preset is then removed and disposed. The first
    /// remaining preset is selected, or a new empty one is created when none is left.
    /// </summary>
    private void PromptDeletePreset(object sender, RoutedEventArgs e)
    {
      var popup = new GenericPopup(GenericPopup.PopupType.QUESTION)
      {
        Question = "Delete Preset",
        Message = "Are you sure you want to delete \"" + PresetModel.SelectedPreset.PresetName + "\" preset?",
        Owner = MainWindow.Instance
      };
      popup.ShowDialog();
      if (popup.DialogResult.HasValue)
      {
        if (popup.DialogResult.Value)
        {
          // Delete Groups from lists.
          foreach (var group in PresetModel.SelectedPreset.ListGroups)
          {
            var groupList = group.GroupDeviceList.ItemsSource as ObservableCollection<DeviceControl>;
            var unassignedList = UnassignedDevicesList.ItemsSource as ObservableCollection<DeviceControl>;

            for (var i = 0; i < groupList.Count; i++)
            {
              groupList[i].Group = GroupControl.Unassigned;
              unassignedList.Add(groupList[i]);
            }

            PresetModel.SelectedPreset.DeviceFilterCtrl.DeleteGroup(group.GroupName);
            groupList.Clear();

            if (GroupParent.Children.Contains(group)) GroupParent.Children.Remove(group);
            group.MouseRightButtonDown -= ContextMenu_MouseRightButtonDown;
            group.GroupDeviceList.Drop -= DevicesList_Drop;

            if (mapViewCanvas.Children.Contains(group.MapViewRect)) mapViewCanvas.Children.Remove(group.MapViewRect);
          }

          PresetModel.SelectedPreset.DeviceFilterCtrl.RefreshGroup(0);

          // Delete preset & file.
          _listPresets.Remove(PresetModel.SelectedPreset);
          PresetModel.SelectedPreset.Dispose();
          // SelectedPreset is null only until CreatePreset or SelectPreset below sets it again.
          PresetModel.SelectedPreset = null;
          if (_listPresets.Count == 0)
          {
            var createdPreset = CreatePreset();
            SelectPreset(createdPreset);
          }
          else
          {
            SelectPreset(_listPresets[0]);
          }

          // Refresh
          SaveOnInactivity();
        }
      }

    }

    /// <summary>
    /// Validator for a new preset name. UserSettingsValidator's message takes precedence; otherwise
    /// any preset whose name exactly equals the typed text is a clash. Returns null when the name
    /// is accepted.
    /// </summary>
    private string ValidatePresetNameInput(InputField field)
    {
      string validation = UserSettingsValidator.ValidateCanvasPresetName(field);
      if (validation == null)
      {
        for (var i = 0; i < _listPresets.Count; i++)
        {
          if (_listPresets[i].PresetName == field.Text)
          {
            validation = "Only unique preset names are allowed.";
            break;
          }
        }
      }
      return validation;
    }

    /// <summary>
    /// Same rule for new group names, checked only against the selected preset's groups, so names
    /// may repeat across presets.
    /// </summary>
    private string ValidateGroupNameInput(InputField field)
    {
      var validation = UserSettingsValidator.ValidateCanvasGroupName(field);
      if (validation == null && PresetModel.SelectedPreset != null)
      {
        for (var i = 0; i < PresetModel.SelectedPreset.ListGroups.Count; i++)
        {
          if (PresetModel.SelectedPreset.ListGroups[i].GroupName == field.Text)
          {
            validation = "Only unique group names are allowed.";
            break;
          }
        }
      }
      return validation;
    }

    /// <summary>
    /// Rename variant: the selected preset is skipped, so keeping its current name passes while
    /// another preset's name is refused.
    /// </summary>
    private string ValidateExistingPresetNameInput(InputField field)
    {
      var validation = UserSettingsValidator.ValidateCanvasPresetName(field);
      if (validation == null)
      {
        for (var i = 0; i < _listPresets.Count; i++)
        {
          if (_listPresets[i].PresetName == field.Text && PresetModel.SelectedPreset != _listPresets[i])
          {
            validation = "Only unique preset names are allowed.";
            break;
          }
        }
      }
      return validation;
    }


    /// <summary>
    /// Rename variant for groups: the preset's SelectedGroup is skipped, so the group being renamed
    /// may keep its own name.
    /// </summary>
    private string ValidateExistingGroupNameInput(InputField field)
    {
      var validation = UserSettingsValidator.ValidateCanvasGroupName(field);
      if (validation == null && PresetModel.SelectedPreset != null)
      {
        for (var i = 0; i < PresetModel.SelectedPreset.ListGroups.Count; i++)
        {
          if (PresetModel.SelectedPreset.ListGroups[i].GroupName == field.Text &&
             PresetModel.SelectedPreset.SelectedGroup != PresetModel.SelectedPreset.ListGroups[i])
          {
            validation = "Only unique group names are allowed.";
            break;
          }
        }
      }
      return validation;
    }

    /// <summary>
    /// Renames the selected preset. The input starts with the current name and the caret at its
    /// end. The validator is attached only for this dialog and detached after it closes, whatever
    /// the answer. Leading and trailing spaces are trimmed from the stored name.
    /// </summary>
    private void PromptChangePresetName(object sender, RoutedEventArgs e)
    {
      var popup = new GenericPopup(GenericPopup.PopupType.INPUT_FIELD)
      {
        Question = "Change Preset Name",
        Owner = MainWindow.Instance
      };
      popup.InputField.Title = "Preset Name";
      popup.InputField.Text = PresetModel.SelectedPreset.PresetName;
      popup.InputField.CaretIndex = popup.InputField.Text.Length;
      popup.InputField.Validate += ValidateExistingPresetNameInput;
      popup.ShowDialog();
      if (popup.DialogResult.HasValue)
      {
        if (popup.DialogResult.Value)
        {
          PresetModel.SelectedPreset.PresetName = popup.InputField.Text.Trim();
          SaveOnInactivity();
        }
      }
      popup.InputField.Validate -= ValidateExistingPresetNameInput;
    }

    /// <summary>
    /// Writes every preset with its groups, plus the current view offset and zoom, through
    /// UserPresetsLoaderPerGroup; returns false only when no preset is selected. The originally
    /// selected preset is selected again afterwards. The canvas therefore ends showing the same
    /// preset, but device selection and the settings column are reset.
    /// </summary>
    public bool Save()
    {
      var savedpreset = PresetModel.SelectedPreset;
      if (savedpreset == null)
      {
        Console.WriteLine("No selected preset in Save");
        return false;
      }

      // Temporarily select each preset to save groups, since group information are static.
      // This needs to be done to avoid group overlapping in json save.
      for (var i = 0; i < _listPresets.Count; i++)
        SelectPreset(_listPresets[i]);

      PresetModel.SelectedPreset = savedpreset;

      // The view is stored from the live state: offsets from mt, and scale from the selected
      // preset's ZoomLevel, which SetZoom keeps equal to M11.
      PresetXmlElement.ViewLocation.X = mt.Matrix.OffsetX;
      PresetXmlElement.ViewLocation.Y = mt.Matrix.OffsetY;
      PresetXmlElement.Scale = PresetModel.SelectedPreset.DeviceFilterCtrl.ZoomLevel;

      var jsonLoader = new UserPresetsLoaderPerGroup();
      jsonLoader.Save(_listPresets.ToList());

      // Reference back to the selected preset.
      SelectPreset(savedpreset);

      return true;
    }

    /// <summary>
    /// Hands a save to _presetsSavingDebouncer. Save reselects presets, which clears device
    /// selection. The queued work therefore reselects the remembered device control in its group
    /// and, when the settings panel still holds a device, reopens that device's settings.
    /// </summary>
    private void SaveOnInactivity()
    {
      _presetsSavingDebouncer.DebounceUI(() =>
      {
        Save();
        var settingsPanel = GetSettingsPanel();
        if (settingsPanel == null || _selectedDeviceControl == null) return;

        // Restore previously selected device to stay selected.
        RestoreSelectedDevice(_selectedDeviceControl.Group, _selectedDeviceControl.Device);
        // Restore previously selected device to reload to its settings.
        if (settingsPanel.SelectedDevice != null) SelectDevice(settingsPanel.SelectedDevice);
      });
    }

    /// <summary>
    /// Picks the list holding the device. For GroupControl.Unassigned that is the shared unassigned
    /// list. Otherwise it is the first group in the selected preset with that name, which also
    /// becomes SelectedGroup. If no group has that name, nothing is selected.
    /// </summary>
    private void RestoreSelectedDevice(string groupName, MidaBexDevice device)
    {
      if (PresetModel.SelectedPreset == null) return;
      // Set Group.
      if (groupName == GroupControl.Unassigned)
      {
        AssignSelectedDevice(UnassignedDevicesList, device);
      }
      else
      {
        PresetModel.SelectedPreset.SelectedGroup = PresetModel.SelectedPreset.ListGroups.FirstOrDefault(x => x.GroupName == groupName);
        var group = PresetModel.SelectedPreset.SelectedGroup;
        if (group == null) return;
        AssignSelectedDevice(group.GroupDeviceList, device);
      }
    }

    /// <summary>
    /// Marks the first item whose Device is the given device as selected, both on the control and
    /// in the list, and remembers it. Items that are not DeviceControl are skipped.
    /// </summary>
    private void AssignSelectedDevice(ListBox listBox, MidaBexDevice device)
    {
      for (int i = 0; i < listBox.Items.Count; i++)
      {
        var listDevice = listBox.Items[i] as DeviceControl;
        if (listDevice != null && listDevice.Device == device)
        {
          listDevice.IsSelected = true;
          listBox.SelectedItem = listDevice;
          _selectedDeviceControl = listDevice;
          break;
        }
      }
    }

    /// <summary>
    /// Renames the group last picked through the group context menu. The filter control is renamed
    /// while GroupName still holds the old name, so the old name is available for that call.
    /// </summary>
    private void PromptChangeGroupName(object sender, RoutedEventArgs e)
    {
      var popup = new GenericPopup(GenericPopup.PopupType.INPUT_FIELD)
      {
        Question = "Change Group Name",
        Owner = MainWindow.Instance
      };
      popup.InputField.Title = "Group Name";
      popup.InputField.Text = PresetModel.SelectedPreset.SelectedGroup.GroupName;
      popup.InputField.CaretIndex = popup.InputField.Text.Length;
      popup.InputField.Validate += ValidateExistingGroupNameInput;
      popup.ShowDialog();
      if (popup.DialogResult.HasValue)
      {
        if (popup.DialogResult.Value)
        {
          if (PresetModel.SelectedPreset.SelectedGroup != null)
          {
            PresetModel.SelectedPreset.DeviceFilterCtrl.ChangeGroupName(PresetModel.SelectedPreset.SelectedGroup.GroupName, popup.InputField.Text);
            PresetModel.SelectedPreset.SelectedGroup.GroupName = popup.InputField.Text;
            SaveOnInactivity();
          }
        }
      }
      popup.InputField.Validate -= ValidateExistingGroupNameInput;
    }

    /// <summary>
    /// Creates, names and selects a new preset with no groups, then schedules a save.
    /// </summary>
    private void PromptCreatePreset(object sender, RoutedEventArgs e)
    {
      var popup = new GenericPopup(GenericPopup.PopupType.INPUT_FIELD)
      {
        Question = "Create Preset",
        Owner = MainWindow.Instance
      };
      popup.InputField.HintText = "Preset Name";
      popup.InputField.Validate += ValidatePresetNameInput;
      popup.ShowDialog();
      if (popup.DialogResult.HasValue)
      {
        if (popup.DialogResult.Value)
        {
          var createdPreset = CreatePreset();
          createdPreset.PresetName = popup.InputField.Text.Trim();
          SelectPresetCombobox.SelectedIndex = 0;
          GroupParent.Children.Clear();
          SelectPreset(createdPreset);
          SaveOnInactivity();
        }
      }
      popup.InputField.Validate -= ValidatePresetNameInput;
    }

    /// <summary>
    /// Creates a group in the selected preset. After a right click on the canvas the group goes
    /// where the click was; otherwise ChooseGroupLocation picks a free spot in view.
    /// </summary>
    private void PromptCreateGroup(object sender, RoutedEventArgs e)
    {
      var popup = new GenericPopup(GenericPopup.PopupType.INPUT_FIELD)
      {
        Question = "Create Group",
        Owner = MainWindow.Instance
      };

      popup.InputField.HintText = "Group Name";
      popup.InputField.Validate += ValidateGroupNameInput;
      popup.ShowDialog();
      if (popup.DialogResult.HasValue)
      {
        if (popup.DialogResult.Value)
        {
          var createdGroup = CreateGroup(popup.InputField.Text);
          GroupParent.Children.Add(createdGroup);
          mapViewCanvas.Children.Add(createdGroup.MapViewRect);

          // If created through right click, get the mouse location.
          if (_mousePositionOnGroupCreation.X != 0 && _mousePositionOnGroupCreation.Y != 0)
          {
            // The right-click position is used only when both coordinates are non-zero, and is
            // then reset. A click at (0, 150) counts as no position and gets a random spot.
            createdGroup.UpdateLocation(_mousePositionOnGroupCreation.X, _mousePositionOnGroupCreation.Y);
            _mousePositionOnGroupCreation = new Point(0.0, 0.0);
          }
          else
          {
            // If not, choose a random location in the canvas to add.
            var location = ChooseGroupLocation(createdGroup);
            createdGroup.UpdateLocation(location.X, location.Y);
          }
          SaveOnInactivity();
        }
      }
      popup.InputField.Validate -= ValidateGroupNameInput;
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    public void ChooseToEnableInMenu(ToggleButton button)
    {
      button.IsChecked = true;
    }

    /// <summary>
    /// Handles drops on the unassigned list and on every group list: the drag-drop logic moves the
    /// device, then a save is scheduled.
    /// </summary>
    private void DevicesList_Drop(object sender, DragEventArgs e)
    {
      if (sender is ListBox)
      {
        DragDropDeviceControl.DevicesList_Drop(sender, e);
        SaveOnInactivity();
      }
    }

    private void Grid_Drop(object sender, DragEventArgs e)
    {
      if (sender is Grid)
      {
        // Only drops carrying a DeviceControl are acted on and marked handled. When dragging is
        // not currently allowed, the drag is just cancelled.
        if (e.Data.GetData(typeof(DeviceControl)) != null)
        {
          var draggedDevice = e.Data.GetData(typeof(DeviceControl)) as DeviceControl;
          if (DragDropDeviceControl.IsDraggable())
          {
            // Exact type checks: a drop on the bare canvas creates a group, and a drop on a group
            // header moves the device to index 0. A drop anywhere else (the filter panel, a label,
            // a link) only ends the drag.
            if (e.Source.GetType() == typeof(Canvas))
            {
              var position = e.GetPosition(GroupParent);
              CreateGroupOnDeviceDrop(draggedDevice, position);
            }
            else if (e.Source.GetType() == typeof(GroupControl))
            {
              DragDropDeviceControl.MoveDeviceControl(draggedDevice, 0, ((GroupControl)e.Source).GroupDeviceList);
              DragDropDeviceControl.CancelDragDrop(draggedDevice);
              SaveOnInactivity();
            }
            else
            {
              DragDropDeviceControl.CancelDragDrop(draggedDevice);
            }
          }
          else
          {
            DragDropDeviceControl.CancelDragDrop(draggedDevice);
          }
          e.Handled = true;
        }
      }
    }

    /// <summary>
    /// Turns a device dropped on empty canvas into a new group at the drop point. The drag source
    /// list is read first, and the drag is cancelled before the dialog. BeginInvoke queues the
    /// dialog, so it opens after the drop handler has returned. On yes, the device moves from that
    /// source list into the new group, which is placed at the drop position with the device
    /// selected.
    /// </summary>
    private void CreateGroupOnDeviceDrop(DeviceControl device, Point position)
    {
      var dragSource = DragDropDeviceControl.DragSource;
      DragDropDeviceControl.CancelDragDrop(device);
      Application.Current.Dispatcher.BeginInvoke(new Action(() =>
      {
        var popup = new GenericPopup(GenericPopup.PopupType.INPUT_FIELD)
        {
          Question = "Create Group",
          Owner = MainWindow.Instance
        };

        popup.InputField.HintText = "Group Name";
        popup.InputField.Validate += ValidateGroupNameInput;
        popup.ShowDialog();
        if (popup.DialogResult.HasValue)
        {
          if (popup.DialogResult.Value)
          {
            var newGroup = CreateGroup(popup.InputField.Text);
            var dragSourceCollection = dragSource.ItemsSource as ObservableCollection<DeviceControl>;
            device.Group = popup.InputField.Text;
            dragSourceCollection.Remove(device);
            (newGroup.GroupDeviceList.ItemsSource as ObservableCollection<DeviceControl>).Add(device);
            AddToCanvasWithZIndex(newGroup, 4);
            mapViewCanvas.Children.Add(newGroup.MapViewRect);
            newGroup.GroupDeviceList.SelectedIndex = 0;
            newGroup.UpdateLocation(position.X, position.Y);

            // Refresh
            PresetModel.SelectedPreset.RefreshConnections();
            SaveOnInactivity();
          }
        }
        popup.InputField.Validate -= ValidateGroupNameInput;
      }));
    }

    /// <summary>
    /// Only the sign of the wheel delta matters: each event zooms by one 1.02 step around the mouse
    /// position.
    /// </summary>
    private void GroupParent_MouseWheel(object sender, MouseWheelEventArgs e)
    {
      if (sender is Grid)
      {
        var mousePosition = e.GetPosition(GroupParent);

        SetZoom(e.Delta, mousePosition);
        SaveOnInactivity();
      }
    }

    /// <summary>
    /// Zooms by one step about a point and clamps the scale between a lower bound and 2. The
    /// offsets are then clamped to the grid bounds, the scale is stored as the preset's ZoomLevel,
    /// and the minimap and connections are refreshed.
    /// </summary>
    private void SetZoom(float delta, Point position)
    {
      // The lower scale bound is the smaller of the width and height ratios of desired size to
      // actual size.
      double sx = GroupParent.DesiredSize.Width / GroupParent.ActualWidth;
      double sy = GroupParent.DesiredSize.Height / GroupParent.ActualHeight;
      if (sy < sx)
        sx = sy;

      float maximumZoom = 2;

      Matrix m = mt.Matrix;
      float scale = delta > 0 ? _zoomValue : 1 / _zoomValue;

      // The step is clamped against the current scale: at M11 1.99, a 1.02 step is cut to 2/1.99,
      // about 1.005, landing exactly on the maximum of 2.
      double resultMatrixScaleX = Constrain(scale, sx / m.M11, maximumZoom / m.M11);
      double resultMatrixScaleY = Constrain(scale, sx / m.M22, maximumZoom / m.M22);

      m.ScaleAtPrepend(resultMatrixScaleX, resultMatrixScaleY, position.X, position.Y);

      // Offsets are kept between DesiredSize minus ActualSize times scale, and 0. With desired
      // width 800, actual width 1000 and scale 1, OffsetX stays within -200 to 0.
      var resultMatrixOffsetX = Constrain(m.OffsetX, GroupParent.DesiredSize.Width - GroupParent.ActualWidth * m.M11, 0);
      var resultMatrixOffsetY = Constrain(m.OffsetY, GroupParent.DesiredSize.Height - GroupParent.ActualHeight * m.M22, 0);
      // Rebuilt as a pure scale-and-offset matrix, dropping any other component.
      m = new Matrix(m.M11, 0, 0, m.M22, resultMatrixOffsetX, resultMatrixOffsetY);

      PresetModel.SelectedPreset.DeviceFilterCtrl.ZoomLevel = (float)m.M11;
      mt.Matrix = m;
      CalculateVisibleMapArea(mt.Matrix);
      // Refresh
      PresetModel.SelectedPreset.RefreshConnections();
    }

    /// <summary>
    /// Shared right-click handler. On the canvas it opens the main menu and records the click in
    /// canvas coordinates for PromptCreateGroup. On a group it opens the group menu and makes that
    /// group SelectedGroup for the rename and delete prompts. On a device it opens the device menu
    /// with the device as DataContext, which RemoveFromGroup reads back.
    /// </summary>
    private void ContextMenu_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (sender is Canvas)
      {
        var menu = FindResource("mainMenu") as ContextMenu;
        OpenContextMenu(menu);
        _mousePositionOnGroupCreation = e.GetPosition(sender as Canvas);
        e.Handled = true;
      }
      else if (sender is GroupControl)
      {
        var menu = FindResource("groupMenu") as ContextMenu;
        OpenContextMenu(menu);
        PresetModel.SelectedPreset.SelectedGroup = sender as GroupControl;
        e.Handled = true;
      }
      else if (sender is DeviceControl)
      {
        var menu = FindResource("deviceMenu") as ContextMenu;
        menu.DataContext = sender as DeviceControl;
        OpenContextMenu(menu);
        e.Handled = true;
      }
    }

    /// <summary>
    /// A menu already showing is closed first and reopened 30 ms later at input priority; a closed
    /// menu opens at once.
    /// </summary>
    private void OpenContextMenu(ContextMenu menu)
    {
      if (menu.IsVisible)
      {
        menu.IsOpen = false;

        menu.Dispatcher.InvokeAsync(async () =>
        {
          // Required to have a new prompt and the group not to be added to the mouse pointer
          await System.Threading.Tasks.Task.Delay(30);
          OpenContextMenuRelativeToMousePoint(menu);
        }, DispatcherPriority.Input);
      }
      else
      {
        OpenContextMenuRelativeToMousePoint(menu);
      }
    }

    /// <summary>
    /// Opens at the mouse pointer, with MapToggle as the placement target.
    /// </summary>
    private void OpenContextMenuRelativeToMousePoint(ContextMenu menu)
    {
      menu.Placement = PlacementMode.MousePoint;
      menu.PlacementTarget = MapToggle;
      menu.IsOpen = true;
    }

    /// <summary>
    /// Reacts only to user choices: changes made with _isManuallySelectingPreset set, or selections
    /// that are not a PresetModel, are ignored. A user pick closes the side panel, rebuilds the
    /// view for that preset and schedules a save.
    /// </summary>
    private void SelectPresetCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      var selection = sender as ComboBox;
      if (selection != null)
      {
        var preset = selection.SelectedItem as PresetModel;
        if (preset != null && !_isManuallySelectingPreset)
        {
          HideSidePanel();
          SelectPreset(preset);
          SaveOnInactivity();
        }
      }
      if (e != null)
        e.Handled = true;
    }

    /// <summary>
    /// Enables the given filter control and makes it visible.
    /// </summary>
    private void Filter(DeviceFilterControl filterCtrl, DeviceHolder holder)
    {
      filterCtrl.Enable();
      filterCtrl.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The settings panel is expected as the second of exactly two children of DeviceInfoParent.
    /// Otherwise null is returned and a warning is logged on every call.
    /// </summary>
    private DeviceHolder GetSettingsPanel()
    {
      DeviceHolder settingsHolder = null;
      if (DeviceInfoParent.Children.Count == 2 && DeviceInfoParent.Children[1] is DeviceHolder)
        settingsHolder = DeviceInfoParent.Children[1] as DeviceHolder;

      if (settingsHolder == null)
        CSLogger.Instance.Warn("Unable to get Settings Control");

      return settingsHolder;
    }

    /// <summary>
    /// Called by the toggle and directly by Enable. When the minimap is shown, layout is updated
    /// first so the actual sizes used by CalculateVisibleMapArea are current. Each group's minimap
    /// rectangle is then placed from its canvas position.
    /// </summary>
    private void MapToggle_Click(object sender, RoutedEventArgs e)
    {
      if (MapToggle.IsChecked.Value)
      {
        mapViewParent.Visibility = Visibility.Visible;
        GroupParent.UpdateLayout();
        mapViewParent.UpdateLayout();
        mapViewCanvas.UpdateLayout();
        CalculateVisibleMapArea(mt.Matrix);

        // Update MapView Locations
        foreach (var group in PresetModel.SelectedPreset.ListGroups)
          group.UpdateMapViewLocation(Canvas.GetLeft(group), Canvas.GetTop(group));
      }
      else
      {
        mapViewParent.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Starts a pan: the start point is taken in GroupParent coordinates, and GridParent captures
    /// the mouse so moves keep arriving even outside it.
    /// </summary>
    private void GroupParent_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      _lastPosition = e.GetPosition(GroupParent);
      GridParent.CaptureMouse();
      _isBeingDragged = true;
      e.Handled = true;
    }

    /// <summary>
    /// Ends a pan and releases the mouse capture.
    /// </summary>
    private void GroupParent_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      GridParent.ReleaseMouseCapture();
      _isBeingDragged = false;
      e.Handled = true;
    }

    /// <summary>
    /// Sizes and places the minimap's visible-area rectangle, only while the minimap is shown.
    /// Minimap height 200, GroupParent 1000 tall with equal desired height, M22 2 and OffsetY -500
    /// give a rectangle 100 high at top 0.5 * 200 / 2 = 50.
    /// </summary>
    private void CalculateVisibleMapArea(Matrix matrix)
    {
      if (mapViewParent.Visibility == Visibility.Visible)
      {
        double sizeRatioY = GroupParent.DesiredSize.Height / GroupParent.ActualHeight;
        mapViewVisibleCanvas.Height = (mapViewCanvas.ActualHeight * sizeRatioY) / mt.Matrix.M22;
        double valueY = matrix.OffsetY / GroupParent.ActualHeight * -1;
        Canvas.SetTop(mapViewVisibleCanvas, valueY * mapViewCanvas.ActualHeight / mt.Matrix.M22);

        double sizeRatioX = GroupParent.DesiredSize.Width / GroupParent.ActualWidth;
        mapViewVisibleCanvas.Width = (mapViewCanvas.ActualWidth * sizeRatioX) / mt.Matrix.M11;
        double valueX = matrix.OffsetX / GroupParent.ActualWidth * -1;
        Canvas.SetLeft(mapViewVisibleCanvas, valueX * mapViewCanvas.ActualWidth / mt.Matrix.M11);
      }
    }

    /// <summary>
    /// Pans only while a drag started here still holds the capture and _touchZoom.HasExpired() is
    /// true. The matrix moves by the pointer movement since the last event, with offsets clamped as
    /// in SetZoom.
    /// </summary>
    private void GroupParent_MouseMove(object sender, MouseEventArgs e)
    {
      if (!_isBeingDragged || !GridParent.IsMouseCaptured || !_touchZoom.HasExpired())
        return;

      if (e.LeftButton == MouseButtonState.Pressed)
      {
        e.Handled = true;
        var diff = e.GetPosition(GroupParent) - _lastPosition;
        var m = mt.Matrix;
        m.Translate(diff.X, diff.Y);

        var resultMatrixOffsetX = Constrain(m.OffsetX, GroupParent.DesiredSize.Width - GroupParent.ActualWidth * m.M11, 0);
        var resultMatrixOffsetY = Constrain(m.OffsetY, GroupParent.DesiredSize.Height - GroupParent.ActualHeight * m.M22, 0);
        m = new Matrix(m.M11, 0, 0, m.M22, resultMatrixOffsetX, resultMatrixOffsetY);

        mt.Matrix = m;
        _lastPosition = e.GetPosition(GroupParent);

        CalculateVisibleMapArea(mt.Matrix);
        SaveOnInactivity();
      }
    }

    /// <summary>
    /// Clamps value to the range. When min exceeds max, both bounds become max, so every value
    /// returns max: Constrain(5, 10, 0) gives 0. For offsets this pins the offset at 0 when the
    /// lower limit DesiredSize minus ActualSize times scale turns positive.
    /// </summary>
    private double Constrain(double value, double min, double max)
    {
      var (realMin, realMax) = (min, max);
      if (min > max)
      {
        realMin = max;
      }

      if (value <= realMin)
      {
        return realMin;
      }
      else if (value >= realMax)
      {
        return realMax;
      }

      return value;
    }

    /// <summary>
    /// Moves a device from the device context menu back to the unassigned list. The device must sit
    /// inside a GroupControl in the visual tree for the parent lookup.
    /// </summary>
    private void RemoveFromGroup(object sender, RoutedEventArgs e)
    {
      var deviceControl = ((MenuItem)e.OriginalSource).DataContext as DeviceControl;
      if (deviceControl != null)
      {
        var parent = UiUtils.FindParent<GroupControl>(deviceControl);
        var groupList = parent.GroupDeviceList.ItemsSource as ObservableCollection<DeviceControl>;
        var unassignedList = UnassignedDevicesList.ItemsSource as ObservableCollection<DeviceControl>;
        groupList.Remove(deviceControl);
        unassignedList.Add(deviceControl);
        deviceControl.Group = GroupControl.Unassigned;
        PresetModel.SelectedPreset.DeviceFilterCtrl.Refresh();

        // Refresh
        PresetModel.SelectedPreset.RefreshConnections();
        SaveOnInactivity();
      }
    }

    /// <summary>
    /// Only touches on the grid itself feed the touch zoom tracker. When it reports a move, SetZoom
    /// uses only the sign of DiffSigned, so each such move is one 1.02 step about the tracker's
    /// Center.
    /// </summary>
    private void GroupParent_TouchMove(object sender, TouchEventArgs e)
    {
      if (e.Source == GroupParent)
      {
        var point = e.GetTouchPoint(e.Source as IInputElement);
        var moveHandled = _touchZoom.CalculateZoom(e.TouchDevice.Id, point.Position);

        if (_touchZoom.IsHandled)
        {
          e.Handled = true;
        }

        if (moveHandled)
        {
          // Assume zoom is symmetrical in direction.
          SetZoom(_touchZoom.DiffSigned, _touchZoom.Center);
          SaveOnInactivity();
        }
      }
    }

    /// <summary>
    /// Clears the touch zoom tracking when a touch leaves the grid.
    /// </summary>
    private void GroupParent_TouchLeave(object sender, TouchEventArgs e)
    {
      _touchZoom.Reset();
    }

    /// <summary>
    /// Sets the z-index before adding; null elements are ignored. Groups are added at 4.
    /// </summary>
    private void AddToCanvasWithZIndex(UIElement element, int zIndex)
    {
      if (element != null)
      {
        Panel.SetZIndex(element, zIndex);
        GroupParent.Children.Add(element);
      }
    }

    /// <summary>
    /// Only PresetToggle is handled: checking it shows presetMenu through ContextMenuHelper, and
    /// unchecking hides it.
    /// </summary>
    private void Toggle_Checked(object sender, RoutedEventArgs e)
    {
      var button = sender as ToggleButton;
      var isChecked = button.IsChecked.Value;

      if (button == PresetToggle)
      {
        if (isChecked)
          ContextMenuHelper.SetContextMenuVisibility("presetMenu", this, PresetToggle, true, 0, 2);
        else
          ContextMenuHelper.SetContextMenuVisibility("presetMenu", this, PresetToggle, false, 0, 0);
      }
    }
  }
}
