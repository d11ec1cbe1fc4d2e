/*
 * Shows one selected device as a WPF card, with its name and favourite controls and a list of
 * ConnectionControl rows, one per linked device. Setting SelectedDevice clears the rows, rebuilds
 * them and puts the view back in its non-settings state. The rows come from two sources. The first
 * is DataManager's connection strings: the two-field "serialA:serialB" form adds rows, while the
 * five-field old form only sets SlaveType. The second is the device's own ListDevices, which
 * decides which rows survive. Removing a connection asks the user through a dialog, then calls
 * CSEngine. The GoToConnectionTriggered and SwitchToSettings events report row clicks and view
 * changes to the host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for DeviceCard.xaml
    /// </summary>
    public partial class DeviceCard : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised through OnPropertyChanged; because DataContext is this control, XAML bindings to
        /// SelectedDevice refresh through this event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name, so the SelectedDevice setter passes nothing
        /// and the change is raised for "SelectedDevice".
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (this.PropertyChanged != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                this.PropertyChanged(this, e);
            }
        }

        #region Custom Events

        /// <summary>
        /// The bool tells the host whether the settings view should be shown.
        /// </summary>
        public delegate void VoidBoolEventHandler(bool enable);
        /// <summary>
        /// Both events start with an empty handler, so they can be invoked without a null check
        /// even when nothing subscribes; GoToConnection and the click handlers rely on that.
        /// </summary>
        public event ConnectionControl.ConnectionEventHandler GoToConnectionTriggered = new ConnectionControl.ConnectionEventHandler((n) => { });
        public event VoidBoolEventHandler SwitchToSettings = new VoidBoolEventHandler((enable) => { });

        #endregion

        /// <summary>
        /// Only the setter below assigns this field, so every change of device goes through the
        /// rebuild of the rows.
        /// </summary>
        private FenraNorLib.MidaBexDevice _selectedDevice;
        public FenraNorLib.MidaBexDevice SelectedDevice
        {
            get { return _selectedDevice; }
            set
            {
                // Assigning the same instance again does nothing: no notification, no rebuild, and
                // the view toggle keeps its state.
                if (_selectedDevice == value)
                {
                    return;
                }

                _selectedDevice = value;
                OnPropertyChanged();

                // Clearing comes first because the rebuild reuses any existing row whose serial
                // matches; without it, rows left from the previous device could be kept and
                // updated.
                ResetConnections();
                RefreshConnections();

                // A newly selected device always opens in the normal view: passing false sets the
                // toggle to checked.
                SetViewToSettings(false);
            }
        }

        #region Constructor

        public DeviceCard()
        {
            InitializeComponent();

            // Bindings in DeviceCard.xaml resolve against this control's own properties, such as
            // SelectedDevice.
            DataContext = this;
        }

        #endregion

        #region Event Handler

        private void FavouriteButton_Click(object sender, RoutedEventArgs e)
        {
            // Flips the flag on the shared device object itself, so any other code holding the
            // same instance sees the new value.
            SelectedDevice.IsFavourite = !SelectedDevice.IsFavourite;
        }

        private void ChangeViewButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a ToggleButton sender is handled; any other sender is ignored.
            var toggleButton = sender as System.Windows.Controls.Primitives.ToggleButton;
            if (toggleButton == null)
            {
                return;
            }

            // Checked means the normal view, so the host is told to show settings when the button
            // is unchecked. This matches SetViewToSettings, which sets IsChecked to !showSettings.
            bool isChecked = toggleButton.IsChecked.Value;
            SwitchToSettings(!isChecked);
        }

        /// <summary>
        /// null if valid input, error message if invalid
        /// </summary>
        private string ValidateDeviceNameInput(InputField field, bool isGlobal)
        {
            //Checks for any generic errors (e.g length, new lines, etc...)
            string validationResult = UserSettingsValidator.ValidateDeviceNameOnChange(field, !isGlobal);
            // An empty local name goes back with only the generic check's result, so the
            // uniqueness scan below can never reject a reset to the default name.
            if (string.IsNullOrEmpty(field.Text) && !isGlobal) //allow local names to be reset with an empty string
            {
                return validationResult;
            }

            // Uniqueness is checked only when the generic checks pass, so at most one message is
            // returned, and the generic one comes first.
            if (validationResult == null)
            {
                //Check for Device Name Uniqueness
                for (int i = 0; i < FenraNorLib.DataManager.Instance.DeviceList.Count; i++)
                {
                    // An exact, case-sensitive comparison against every known device's Name. The
                    // selected device is skipped by serial, so keeping its current name passes.
                    // For example, renaming serial 7 to "Desk" fails if serial 9 is already named
                    // "Desk", but passes if only serial 7 has that name.
                    if (FenraNorLib.DataManager.Instance.DeviceList[i].Name == field.Text && FenraNorLib.DataManager.Instance.DeviceList[i].Serial != SelectedDevice.Serial)
                    {
                        validationResult = "Device Name must be unique.";
                        break;
                    }
                }
            }

            return validationResult;
        }

        private void ChangeNameButton_Click(object sender, RoutedEventArgs e)
        {
            // Held in a local so the dialog, the validation and the rename all act on the device
            // that was selected when the button was clicked.
            var device = SelectedDevice;
            if (device == null)
            {
                return;
            }

            FenraNor.Windows.ChangeNameWindow changeNameWindow = new Windows.ChangeNameWindow()
            {
                Question = "Change Name of \"" + device.Name + "\"",
                Owner = MainWindow.Instance,
                Device = device
            };

            // The dialog calls back into ValidateDeviceNameInput while it is open; ShowDialog
            // blocks until it closes, which is why the handler can be removed right after.
            changeNameWindow.Validate += ValidateDeviceNameInput;
            changeNameWindow.ShowDialog();

            // DialogResult is a nullable bool. Only an explicit true applies the new name;
            // cancelling or closing the window leaves the name unchanged.
            if (changeNameWindow.DialogResult.HasValue && changeNameWindow.DialogResult.Value == true)
            {
                // A global rename is sent to the server by serial; a local one only sets LocalName
                // on this device object.
                if (changeNameWindow.GlobalRadioButton.IsChecked == true)
                    ServerProtocol.RenameDevice(device.Serial, changeNameWindow.Text);
                else
                    device.LocalName = changeNameWindow.Text;
            }

            // Detaching drops the dialog's reference back to this card once the dialog is done.
            changeNameWindow.Validate -= ValidateDeviceNameInput;
        }

        private void OpenConnectionsButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks routed up from any other element.
            if (sender != OpenConnectionsButton)
            {
                return;
            }

            // With no rows, the expander stays closed and the host is told to leave the settings
            // view; with at least one row, the expander opens.
            if (DeviceConnections.Children.Count == 0)
            {
                ConnectionsParent.IsExpanded = false;
                SwitchToSettings(false);
            }
            else
            {
                ConnectionsParent.IsExpanded = true;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The toggle lives inside the ContentTemplate of SelectedDeviceContent, so it cannot be
        /// reached as a named field and must be looked up through the template. Returns quietly
        /// when there is no template or no such part.
        /// </summary>
        public void SetViewToSettings(bool showSettings)
        {
            var template = SelectedDeviceContent.ContentTemplate;
            if (template == null)
            {
                return;
            }

            // ApplyTemplate builds the template's visual tree if it does not exist yet, so
            // FindName has a tree to search on a card that has not been rendered.
            SelectedDeviceContent.ApplyTemplate();
            var toggleBtn = template.FindName("ChangeViewToggleButton", SelectedDeviceContent) as System.Windows.Controls.Primitives.ToggleButton;
            if (toggleBtn == null)
            {
                return;
            }

            // Inverted on purpose: checked is the normal view and unchecked is settings, the same
            // mapping ChangeViewButton_Click uses.
            toggleBtn.IsChecked = !showSettings;
        }

        /// <summary>
        /// Resets the Connection Control so that all connections for the selected device can be repopulated
        /// </summary>
        public void ResetConnections()
        {
            // The handler is detached from each row before the rows are thrown away, so discarded
            // rows keep no link back to this card's RemoveConnection.
            for (int i = 0; i < DeviceConnections.Children.Count; i++)
            {
                ((ConnectionControl)DeviceConnections.Children[i]).RemoveConnectionTriggered -= RemoveConnection;
            }

            DeviceConnections.Children.Clear();
        }

        /// <summary>
        /// Scans every entry in DataManager.ConnectionsList. In a two-field string, the partner of
        /// dev gets a row, or its existing row is updated. SlaveType ends as 1 when dev is first in
        /// a Decoder-to-Headset or Software-to-Headset link. It ends as 2 when dev is second in a
        /// link between two Decoder or Software devices. When several entries match, the last one
        /// wins.
        /// </summary>
        public void ShowAvailableConnections(FenraNorLib.MidaBexDevice dev)
        {
            // Reset first, so a device that matches no entry ends with SlaveType 0.
            dev.SlaveType = 0;
            for (int i = 0; i < FenraNorLib.DataManager.Instance.ConnectionsList.Count; i++)
            {
                FenraNorLib.NSConnection conn = FenraNorLib.DataManager.Instance.ConnectionsList[i];
                // For example, "A1:B2" splits into two fields, with A1 as the first device and B2
                // as the second; a string with five fields takes the old branch below.
                string[] devices = conn.ConnectionString.Split(':');
                if (devices.Length == 2)
                {
                    if (dev.Serial == devices[0])
                    {
                        if ((conn.Device1.Type == "Decoder" && conn.Device2.Type == "Headset") ||
                            (conn.Device1.Type == "Software" && conn.Device2.Type == "Headset")) dev.SlaveType = 1;

                        bool exists = false;
                        foreach (var child in DeviceConnections.Children)
                        {
                            ConnectionControl c = (ConnectionControl)child;
                            // A partner that is already shown keeps its single row; its types are
                            // replaced with SOUND and MIC instead of adding a second row.
                            if (c.Device.Serial == devices[1])
                            {
                                exists = true;
                                c.ConnTypes = new List<FenraNorLib.NSConnectionType> { FenraNorLib.NSConnectionType.SOUND, FenraNorLib.NSConnectionType.MIC };
                                break;
                            }
                        }
                        if (!exists)
                        {
                            // When dev is the first serial, Device2 is the partner shown in the
                            // new row.
                            ConnectionControl ctrl = new ConnectionControl() { Device = conn.Device2 };
                            AddConnection(ref ctrl);
                        }
                    }
                    else if (dev.Serial == devices[1])
                    {
                        // Mirror of the branch above: dev is the second serial, so Device1 is the
                        // partner.
                        if ((conn.Device1.Type == "Decoder" && conn.Device2.Type == "Decoder") ||
                            (conn.Device1.Type == "Software" && conn.Device2.Type == "Decoder") ||
                            (conn.Device1.Type == "Decoder" && conn.Device2.Type == "Software") ||
                            (conn.Device1.Type == "Software" && conn.Device2.Type == "Software")) dev.SlaveType = 2;

                        bool exists = false;
                        foreach (var child in DeviceConnections.Children)
                        {
                            ConnectionControl c = (ConnectionControl)child;
                            if (c.Device.Serial == devices[0])
                            {
                                exists = true;
                                c.ConnTypes = new List<FenraNorLib.NSConnectionType> { FenraNorLib.NSConnectionType.SOUND, FenraNorLib.NSConnectionType.MIC };
                                break;
                            }
                        }
                        if (!exists)
                        {
                            ConnectionControl ctrl = new ConnectionControl() { Device = conn.Device1 };
                            AddConnection(ref ctrl);
                        }
                    }
                }

                //Old System
                else if (devices.Length == 5)
                {
                    // Old five-field strings produce no rows here; only SlaveType is derived from
                    // them, by the same type rules as above.
                    if (dev.Serial == devices[0])
                    {
                        if ((conn.Device1.Type == "Decoder" && conn.Device2.Type == "Headset") ||
                            (conn.Device1.Type == "Software" && conn.Device2.Type == "Headset")) dev.SlaveType = 1;
                    }
                    else if (dev.Serial == devices[1])
                    {
                        if ((conn.Device1.Type == "Decoder" && conn.Device2.Type == "Decoder") ||
                            (conn.Device1.Type == "Software" && conn.Device2.Type == "Decoder") ||
                            (conn.Device1.Type == "Decoder" && conn.Device2.Type == "Software") ||
                            (conn.Device1.Type == "Software" && conn.Device2.Type == "Software")) dev.SlaveType = 2;
                    }
                }
            }
        }

        /// <summary>
        /// Redraw the Connection Control with all up to date connections for the selected device
        /// </summary>
        public void RefreshConnections()
        {
            // With no device, the rows are cleared and the text falls back to "0 Connections" with
            // the expander closed.
            if (SelectedDevice == null)
            {
                ResetConnections();
                UpdateConnectionsTextBlock();
                return;
            }

            // The first pass adds rows from the connection strings; the two loops below then
            // reconcile the rows with the device's ListDevices.
            ShowAvailableConnections(SelectedDevice);

            // Runs backwards because entries can be removed from ListDevices inside the loop.
            for (int i = SelectedDevice.ListDevices.Count - 1; i >= 0; i--)
            {
                FenraNorLib.MidaBexDevice connectedDevice = SelectedDevice.ListDevices[i];
                var connTypes = FenraNorLib.DataManager.Instance.GetConnectedTypes(SelectedDevice, connectedDevice);

                // A listed device with no connected types is unlinked in both directions, so
                // neither device lists the other. Its row, if there is one, is dropped by the
                // final loop.
                if (connTypes.Count == 0)
                {
                    if (SelectedDevice.ListDevices.Contains(connectedDevice)) SelectedDevice.ListDevices.Remove(connectedDevice);
                    if (connectedDevice.ListDevices.Contains(SelectedDevice)) connectedDevice.ListDevices.Remove(SelectedDevice);
                }
                else
                {

                    bool exists = false;
                    foreach (var child in DeviceConnections.Children)
                    {
                        ConnectionControl c = (ConnectionControl)child;
                        if (c.Device.Serial == connectedDevice.Serial)
                        {
                            exists = true;
                            // Existing rows take the types reported by GetConnectedTypes, which
                            // replace the SOUND and MIC pair set by ShowAvailableConnections.
                            c.ConnTypes = connTypes;
                            break;
                        }
                    }
                    if (!exists)
                    {
                        ConnectionControl ctrl = new ConnectionControl() { Device = connectedDevice, ConnTypes = connTypes };
                        AddConnection(ref ctrl);
                    }
                }
            }

            //Loop backwards through the list of Children so they can be removed while iterating
            for (int i = DeviceConnections.Children.Count - 1; i >= 0; i--)
            {
                ConnectionControl child = DeviceConnections.Children[i] as ConnectionControl;
                // Any row whose serial is not in ListDevices is dropped, including rows added from
                // connection strings. ListDevices therefore decides the final set of rows.
                if (SelectedDevice.ListDevices.FirstOrDefault(item => item.Serial == child.Device.Serial) == null)
                {
                    child.RemoveConnectionTriggered -= RemoveConnection;
                    DeviceConnections.Children.RemoveAt(i);
                }
            }

            UpdateConnectionsTextBlock();
        }

        /// <summary>
        /// The text, the colour and the expander state all follow from the row count, so this must
        /// run after every change to DeviceConnections. Examples: 0 gives "0 Connections" in the
        /// dimmer brush, 1 gives "1 Connection", and 3 gives "3 Connections".
        /// </summary>
        private void UpdateConnectionsTextBlock()
        {
            /*Displays the amount of connections from the number of Children in the stackpanel of DeviceConnections
             * It can be seen that UpdateConnectionsTextBlock is run just before each return in the method; 
             * This is because otherwise the networks TextBlock will not update if the Connections menu is 
             * clicked but there are no connections */

            int count = DeviceConnections.Children.Count;
            if (count == 1)
            {
                ConnectionsTextBlock.Text = "1 Connection";
            }
            else
            {
                ConnectionsTextBlock.Text = string.Format("{0} Connections", count);
            }

            // TryFindResource returns null when a brush key is not found, in which case the
            // current foreground is kept.
            var brush = count == 0 ? ((System.Windows.Media.Brush)TryFindResource("Light38Brush")) : ((System.Windows.Media.Brush)TryFindResource("Light87Brush"));
            if (brush != null)
            {
                ConnectionsTextBlock.Foreground = brush;
            }

            if (count == 0)
            {
                ConnectionsParent.Tag = "hidden"; //set to 'hidden' so the expander arrow is not displayed. This is done so as to avoid having to delete and recreate, style's etc. each time
                ConnectionsParent.IsExpanded = false;
            }
            else
            {
                ConnectionsParent.Tag = "displayed";
            }
        }

        /// <summary>
        /// Passes the row's request on to the host; the event always has at least the empty
        /// handler, so this never hits a null delegate.
        /// </summary>
        private void GoToConnection(ConnectionControl ctrl)
        {
            GoToConnectionTriggered(ctrl);
        }

        /// <summary>
        /// Asks before removing anything. A row with one type, or whose two types are both MIC,
        /// gets a yes/no popup, and its first type is removed. Any other row opens a multi-option
        /// window built from its types, where the answer picks what goes.
        /// </summary>
        private void RemoveConnection(ConnectionControl ctrl)
        {
            if (SelectedDevice == null)
            {
                return;
            }

            if (ctrl.ConnTypes.Count == 1 || (ctrl.ConnTypes.Count == 2 && ctrl.ConnTypes[0] == FenraNorLib.NSConnectionType.MIC && ctrl.ConnTypes[1] == FenraNorLib.NSConnectionType.MIC))
            {
                FenraNor.Windows.GenericPopup popup = new FenraNor.Windows.GenericPopup(FenraNor.Windows.GenericPopup.PopupType.RELATIONSHIP_QUESTION)
                {
                    Question = "Delete Connection",
                    Value1 = SelectedDevice.Name,
                    Value2 = ctrl.Device.Name,
                    Owner = MainWindow.Instance,
                };
                popup.ShowDialog();

                if (popup.DialogResult.HasValue && popup.DialogResult.Value)
                {
                    // Removes by the first listed type; for the two-MIC case that is MIC.
                    RemoveConnection(SelectedDevice.Serial, ctrl.Device.Serial, ctrl.ConnTypes[0]);
                }
            }
            else
            {
                FenraNor.Windows.CustomMultiOptionWindow optionWindow = new FenraNor.Windows.CustomMultiOptionWindow(ctrl.ConnTypes)
                {
                    Question = "Delete Connection",
                    Value1 = SelectedDevice.Name,
                    Value2 = ctrl.Device.Name,
                    Owner = MainWindow.Instance,
                };
                optionWindow.ShowDialog();

                if (optionWindow.DialogResult.HasValue && optionWindow.DialogResult.Value)
                {
                    // Answer 1 is audio, 2 is video and 3 is data. Any other confirmed answer
                    // removes every type between the two devices.
                    if (optionWindow.Answer == 1)
                    {
                        RemoveConnection(SelectedDevice.Serial, ctrl.Device.Serial, FenraNorLib.NSConnectionType.Audio);
                    }
                    else if (optionWindow.Answer == 2)
                    {
                        RemoveConnection(SelectedDevice.Serial, ctrl.Device.Serial, FenraNorLib.NSConnectionType.Video);
                    }
                    else if (optionWindow.Answer == 3)
                    {
                        RemoveConnection(SelectedDevice.Serial, ctrl.Device.Serial, FenraNorLib.NSConnectionType.Data);
                    }
                    else
                    {
                        //Old System
                        for (int i = 0; i < FenraNorLib.DataManager.Instance.ConnectionsList.Count; i++)
                        {
                            string[] parts = FenraNorLib.DataManager.Instance.ConnectionsList[i].ConnectionString.Split(':');
                            if (parts.Length >= 5)
                            {
                                if (FenraNorLib.DataManager.Instance.ConnectionsList[i].ConnectionString.Contains(SelectedDevice.Serial) && FenraNorLib.DataManager.Instance.ConnectionsList[i].ConnectionString.Contains(ctrl.Device.Serial))
                                {
                                    //Both Mics
                                    CSEngine.Instance.RemoveConnection(parts[0], parts[1], FenraNorLib.NSConnectionType.MIC);
                                    CSEngine.Instance.RemoveConnection(parts[0], parts[1], FenraNorLib.NSConnectionType.MIC);

                                    //Sound
                                    CSEngine.Instance.RemoveConnection(parts[0], parts[1], FenraNorLib.NSConnectionType.SOUND);

                                    //Source2
                                    CSEngine.Instance.RemoveConnection(parts[0], parts[1], FenraNorLib.NSConnectionType.SRC2);
                                    return;
                                }
                            }
                            else if (parts.Length == 2)
                            {
                                if (FenraNorLib.DataManager.Instance.ConnectionsList[i].ConnectionString.Contains(SelectedDevice.Serial) && FenraNorLib.DataManager.Instance.ConnectionsList[i].ConnectionString.Contains(ctrl.Device.Serial))
                                {
                                    // AllTypes makes the overload remove every two-field link
                                    // between these serials, not only this entry.
                                    RemoveConnection(parts[0], parts[1], FenraNorLib.NSConnectionType.AllTypes);
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only calls CSEngine. This method changes no rows and no list here; the card shows the
        /// result the next time RefreshConnections runs.
        /// </summary>
        private void RemoveConnection(string device1, string device2, FenraNorLib.NSConnectionType type)
        {
            for (int i = 0; i < FenraNorLib.DataManager.Instance.ConnectionsList.Count; i++)
            {
                //Old System
                FenraNorLib.NSConnection conn = FenraNorLib.DataManager.Instance.ConnectionsList[i];
                string[] parts = FenraNorLib.DataManager.Instance.ConnectionsList[i].ConnectionString.Split(':');
                // Five or more fields is the old format and removes only the requested type. A
                // two-field string is one link of one type: every such link between the two devices
                // goes when its type is the one asked for, or when AllTypes is asked for.
                if (parts.Length >= 5)
                {
                    // The serials may appear in either order in the string; removal always uses
                    // the entry's own Device1 and Device2 order.
                    if (conn.ConnectionString.Contains(device1) && conn.ConnectionString.Contains(device2))
                    {
                        if (type == FenraNorLib.NSConnectionType.MIC)
                        {
                            CSEngine.Instance.RemoveConnection(conn.Device1.Serial, conn.Device2.Serial, FenraNorLib.NSConnectionType.MIC);
                            CSEngine.Instance.RemoveConnection(conn.Device1.Serial, conn.Device2.Serial, FenraNorLib.NSConnectionType.MIC);
                            // For MIC and SOUND, only the first matching old entry is handled
                            // before the loop stops.
                            break;
                        }
                        else if (type == FenraNorLib.NSConnectionType.SRC2)
                        {
                            CSEngine.Instance.RemoveConnection(conn.Device1.Serial, conn.Device2.Serial, FenraNorLib.NSConnectionType.SRC2);
                        }
                        else
                        {
                            CSEngine.Instance.RemoveConnection(conn.Device1.Serial, conn.Device2.Serial, FenraNorLib.NSConnectionType.SOUND);
                            break;
                        }
                    }
                }
                else if (parts.Length == 2)
                { 
                    if (conn.ConnectionString.Contains(device1) && conn.ConnectionString.Contains(device2) &&
                        (conn.Type == type || type == FenraNorLib.NSConnectionType.AllTypes))
                    {
                        // Passes the entry's own type rather than the requested one, so an
                        // AllTypes request removes each link under its real type.
                        CSEngine.Instance.RemoveConnection(conn.Device1.Serial, conn.Device2.Serial, conn.Type);
                    }
                }
            }
        }

        /// <summary>
        /// Closes the 'Connections' Expander
        /// </summary>
        public void HideConnections()
        {
            // Only collapses the expander; the rows and the count text stay as they are.
            ConnectionsParent.IsExpanded = false;
        }

        /// <summary>
        /// Every row is wired to this card before it is shown, so its remove and go-to requests
        /// reach RemoveConnection and GoToConnection.
        /// </summary>
        private void AddConnection(ref ConnectionControl ctrl)
        {
            ctrl.RemoveConnectionTriggered += RemoveConnection;
            ctrl.GoToConnectionTriggered += GoToConnection;
            DeviceConnections.Children.Add(ctrl);
        }

        #endregion
    }
}
