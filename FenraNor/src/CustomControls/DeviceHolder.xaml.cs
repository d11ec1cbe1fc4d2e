/*
 * Hosts one selected device in a panel made of a device card, a settings control and a connections
 * control, and keeps the three in step as the selection or the device's properties change. Setting
 * SelectedDevice is the main entry: it moves the property-change subscription to the new device,
 * passes the device to the child controls and then runs RefreshDevice to redraw them. Every
 * constructed holder registers itself in a shared static list, and the static methods broadcast
 * updates, refreshes and resets across that list. Events from DeviceCard flip the panel between
 * its settings and connections views.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using FenraNorLib;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for DeviceHolder.xaml
    /// </summary>
    public partial class DeviceHolder : UserControl
    {
        /// <summary>
        /// Registry shared by all instances; the static broadcast methods walk it, and each
        /// instance adds itself in the constructor and removes itself in the finalizer.
        /// </summary>
        private static readonly List<DeviceHolder> _deviceHolders = new List<DeviceHolder>();
        /// <summary>
        /// Callback for the previous-page button; null after ConfigurePreviousPage gets empty text,
        /// so a click then does nothing.
        /// </summary>
        private Action _goToOtherFunc;

        // init
        public DeviceHolder()
        {
            InitializeComponent();

            DeviceCard.SwitchToSettings += DeviceCard_SwitchToSettings;
            // A connection row's go-to button shows the connected device in this holder.
            DeviceCard.GoToConnectionTriggered += ctrl => SelectedDevice = ctrl.Device;
            // Runs after the event hookups and collapses the basic-info grid until
            // RefreshMainContent decides what to show.
            Enable();

            _deviceHolders.Add(this);
        }

        // destructor
        ~DeviceHolder()
        {
            // Detaches from the card and from the selected device's property changes, then drops
            // this instance from the shared registry.
            DeviceCard.SwitchToSettings -= DeviceCard_SwitchToSettings;
            if (DeviceCard.SelectedDevice != null)
            {
                DeviceCard.SelectedDevice.Unsubscribe(this.Device_PropertyChanged);
            }
            _deviceHolders.Remove(this);
        }

        // switch to settings event callback
        private void DeviceCard_SwitchToSettings(bool enable)
        {
            // True shows settings for the current device and hides connections; false hides
            // settings and shows the connections list reset to its available view. In both cases
            // the card is told which view is active.
            if (enable)
            {
                SettingsControl.Visibility = Visibility.Visible;
                ConnectionsControl.Visibility = Visibility.Collapsed;

                if (DeviceCard.SelectedDevice != null)
                {
                    SettingsControl.ShowDevice(DeviceCard.SelectedDevice, true);
                }

                DeviceCard.SetViewToSettings(true);
            }
            else
            {
                SettingsControl.Visibility = Visibility.Collapsed;

                ConnectionsControl.ResetAndRefresh();
                ConnectionsControl.ResetViewToAvailable();
                ConnectionsControl.Visibility = Visibility.Visible;

                DeviceCard.SetViewToSettings(false);
            }
        }

        /// <summary>
        /// Stored on DeviceCard rather than here, so the card and this holder always report the
        /// same device.
        /// </summary>
        public MidaBexDevice SelectedDevice
        {
            get => DeviceCard.SelectedDevice;
            set
            {
                // A different device triggers the full switch; assigning the same device again,
                // including null over null, only refreshes through RefreshDevice(value, value).
                if (DeviceCard.SelectedDevice != value)
                {
                    // unsubscribe events for old device
                    if (DeviceCard.SelectedDevice != null)
                    {
                        // The handler moves with the selection; otherwise the old device would
                        // keep driving refreshes of this holder.
                        DeviceCard.SelectedDevice.Unsubscribe(this.Device_PropertyChanged);
                    }

                    MidaBexDevice oldDevice = DeviceCard.SelectedDevice;
                    DeviceCard.SelectedDevice = value;

                    // subscribe events for new device
                    if (DeviceCard.SelectedDevice != null)
                    {
                        DeviceCard.SelectedDevice.Subscribe(this.Device_PropertyChanged);
                    }

                    // The children get the device before RefreshDevice runs, because RefreshDevice
                    // calls into them and relies on them holding the new selection.
                    SettingsControl.SetSelectedDevice(value);
                    ConnectionsControl.SelectedDevice = value;

                    RefreshDevice(oldDevice, value);
                }
                else
                {
                    RefreshDevice(value, value);
                }
            }
        }

        /// <summary>
        /// Equal arguments give a light refresh: settings shown with false for an online device or
        /// hidden otherwise, then connections refreshed. Different arguments give a full switch:
        /// request device info, go to the connections view, redraw main content, show settings with
        /// true or hide them, refresh connections, then load the device's settings.
        /// </summary>
        private void RefreshDevice(MidaBexDevice oldDevice, MidaBexDevice newDevice)
        {
            if (oldDevice == newDevice)
            {
                if (newDevice != null && newDevice.IsOnline)
                {
                    SettingsControl.ShowDevice(newDevice, false);
                }
                else
                {
                    SettingsControl.HideDevice();
                }

                RefreshConnections();
            }
            else
            {
                if (newDevice != null)
                {
                    CSEngine.Instance.RequestDeviceInfo(newDevice, false);
                }

                DeviceCard_SwitchToSettings(false);

                RefreshMainContent();

                if (newDevice != null && newDevice.IsOnline)
                {
                    SettingsControl.ShowDevice(newDevice, true);
                }
                else
                {
                    SettingsControl.HideDevice();
                }

                RefreshConnections();

                if (newDevice != null)
                {
                    // Runs for any non-null device, online or not, unlike the ShowDevice call
                    // above.
                    SettingsControl.ShowDeviceSettings(newDevice);
                }
            }
        }

        // device property changed callback
        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a MidaBexDevice sender triggers refreshes; events from any other sender are
            // ignored.
            if (!(sender is MidaBexDevice))
            {
                return;
            }
            // update UI device connections
            RefreshConnections();

            // update UI device basic info
            RefreshMainContent();
        }

        /// <summary>
        /// Picks one of three states: no device shows "No Device Selected" and hides the basic-info
        /// grid; an offline device shows "Device is Offline" with the grid visible; an online
        /// device shows main content and hides the state text.
        /// </summary>
        private void RefreshMainContent()
        {
            if (SelectedDevice == null || !SelectedDevice.IsOnline)
            {
                MainContent.Visibility = Visibility.Collapsed;
                DisconnectAllButton.Visibility = Visibility.Collapsed;

                DeviceState.Visibility = Visibility.Visible;
                DeviceState.Text = SelectedDevice == null ? "No Device Selected" : "Device is Offline";

                if (SelectedDevice == null)
                {
                    DeviceBasicInfoGrid.Visibility = Visibility.Collapsed;
                }
                else
                {
                    DeviceBasicInfoGrid.Visibility = Visibility.Visible;
                }
            }
            else
            {
                DeviceBasicInfoGrid.Visibility = Visibility.Visible;
                if (MainContent.Visibility == Visibility.Collapsed)
                    MainContent.Visibility = Visibility.Visible;
                DeviceState.Visibility = Visibility.Collapsed;
                // The disconnect-all button appears only when ListDevices has at least one entry;
                // zero entries keep it collapsed.
                DisconnectAllButton.Visibility = SelectedDevice.ListDevices.Count == 0
                    ? Visibility.Collapsed
                    : Visibility.Visible;

            }
        }

        public bool IsSettingsOpen()
        {
            return SettingsControl.Visibility == Visibility.Visible;
        }

        public void OpenSettings()
        {
            DeviceCard_SwitchToSettings(true);
        }

        public void OpenConnections()
        {
            DeviceCard_SwitchToSettings(false);
            ConnectionsControl.ResetViewToAvailable();
        }

        /// <summary>
        /// Available connections are listed only for an online device, but the card's connection
        /// list is refreshed in every case, including no selection.
        /// </summary>
        public void RefreshConnections()
        {
            if (SelectedDevice != null && SelectedDevice.IsOnline)
            {
                DeviceCard.ShowAvailableConnections(SelectedDevice);
            }
            DeviceCard.RefreshConnections();
        }

        private void GoToOtherPageButton_Click(object sender, RoutedEventArgs e)
        {
            _goToOtherFunc?.Invoke();
        }

        public void ConfigurePreviousPage(Action func, string text)
        {
            // Empty text hides the button and clears the callback; any other text becomes the
            // button caption, and func is kept.
            if (text.Length == 0)
            {
                goToOtherPageButton.Visibility = Visibility.Collapsed;
                _goToOtherFunc = null;
            }
            else
            {
                goToOtherPageButton.Content = text;
                goToOtherPageButton.Visibility = Visibility.Visible;
                _goToOtherFunc = func;
            }
        }

        public void Enable()
        {
            DeviceBasicInfoGrid.Visibility = Visibility.Collapsed;
            SettingsControl.EnableControl();
        }

        public void Disable()
        {
            SettingsControl.DisableControl();
            // Reset is static, so this clears card connections on every registered holder, not
            // only this one.
            Reset();
        }

        private void DisconnectAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice == null) return;
            // The request is keyed by the selected device's serial.
            Dialogs.Instance.DisconnectAll(SelectedDevice.Serial, "", "");
        }

        public static void RefreshDeviceHolders()
        {
            foreach (var deviceHolder in _deviceHolders)
            {
                deviceHolder.RefreshConnections();
            }
        }

        /// <summary>
        /// A null device clears the selection on every holder. Otherwise only holders whose device
        /// has the same Serial receive the new object, so a fresh instance replaces the old one and
        /// takes over the subscription through the SelectedDevice setter.
        /// </summary>
        public static void UpdateDevice(MidaBexDevice device)
        {
            foreach (var deviceHolder in _deviceHolders)
            {
                if (device == null)
                {
                    deviceHolder.SelectedDevice = null;
                }
                else if (deviceHolder.SelectedDevice != null && device.Serial == deviceHolder.SelectedDevice.Serial)
                {
                    deviceHolder.SelectedDevice = device;
                }
            }
        }

        /// <summary>
        /// Matches holders with == on the device object rather than by Serial, unlike UpdateDevice.
        /// </summary>
        public static void RefreshUISettings(MidaBexDevice device)
        {
            foreach (var deviceHolder in _deviceHolders)
            {
                if (deviceHolder.SelectedDevice == device)
                {
                    deviceHolder.SettingsControl.ShowDeviceSettings(device);
                }
            }
        }

        public static void UpdatePtzNotification(MidaBexDevice device, string notification)
        {
            foreach (var deviceHolder in _deviceHolders)
            {
                if (deviceHolder.SelectedDevice == device)
                {
                    deviceHolder.SettingsControl.UpdatePtzNotification(notification);
                }
            }
        }

        /// <summary>
        /// Clears card connections on all registered holders without changing any selection.
        /// </summary>
        public static void Reset()
        {
            foreach (var deviceHolder in _deviceHolders)
            {
                deviceHolder.DeviceCard.ResetConnections();
            }
        }
    }
}
