/*
 * Shows and edits a device's data link settings in a settings tab, forwarding user changes to the
 * view model passed in through SetViewModel. ShowData pushes device state into the view: either a
 * single-channel endpoint summary or, when JSON channel configuration is present, a channel count,
 * plus the latency and FEC slider positions. Two buttons open modal dialogs. One edits the
 * endpoint with per-field validation, and the other opens a channel wizard that is kept in _wizard
 * only while its dialog is open. SetViewModel must run before the slider, update-check, ShowData
 * and click handlers, since they dereference the view model.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using FenraNor.Settings;
using FenraNor.Windows;
using FenraNorLib;

namespace FenraNor.CustomControls
{
    public partial class DataSettingsTabItem : UserControl
    {
        DeviceSettingsViewModel _viewModel;

        /// <summary>
        /// This is non-null only while the wizard dialog opened by ConfigureDataIO_Click is
        /// showing, and ShowData checks it to decide where the channel count comes from.
        /// </summary>
        DataConfigWizard _wizard;

        public void SetViewModel(DeviceSettingsViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        #region Slider Index Changes
        void DataFecSlider_ValueChangedTriggered(int index, string value)
        {
            // FEC is sent as the slider's index, whereas latency below is sent as the slider's
            // value text parsed to a number.
            _viewModel.SendDataFec(index);
        }

        void DataLatencySlider_ValueChangedTriggered(int index, string value)
        {
           // Int32.Parse throws if the slider's value text is not an integer.
           _viewModel.SendDataLatency(Int32.Parse(value));
        }
        #endregion // Slider Index Changes

        public DataSettingsTabItem()
        {
            InitializeComponent();

            DataLatencySlider.ValueChangedTriggered += DataLatencySlider_ValueChangedTriggered;
            DataFecSlider.ValueChangedTriggered += DataFecSlider_ValueChangedTriggered;

            // Both sliders consult this before accepting an update, so they are held while the
            // view model is updating the device.
            DataLatencySlider.IsAllowedToUpdate += Control_IsAllowedToUpdate;
            DataFecSlider.IsAllowedToUpdate += Control_IsAllowedToUpdate;
        }

        ~DataSettingsTabItem()
        {
            DataLatencySlider.ValueChangedTriggered -= DataLatencySlider_ValueChangedTriggered;
            DataFecSlider.ValueChangedTriggered -= DataFecSlider_ValueChangedTriggered;

            DataLatencySlider.IsAllowedToUpdate -= Control_IsAllowedToUpdate;
            DataFecSlider.IsAllowedToUpdate -= Control_IsAllowedToUpdate;
        }

        public void EnableControl()
        {
            DisableControl();
        }

        public void DisableControl()
        {
        }

        bool Control_IsAllowedToUpdate()
        {
            return !_viewModel.IsUpdatingDevice;
        }

        public void ShowDevice(MidaBexDevice device, bool newDeviceSelected)
        {
            ConfigureDataMenu();
        }

        void SetDataEndpointInfo(DataCapability data)
        {
            // Null data leaves the labels as they were.
            if (data == null)
            {
                return;
            }

            DataLinkEndpointLabel.Content = "Endpoint: " + data.Endpoint;

            // An IPv4 endpoint is shown with its port. Anything else is treated as a serial device
            // name and shows the baud rate instead.
            if (UserSettingsValidator.ValidateIPv4(data.Endpoint))
            {
                DataLinkPortLabel.Content = "Port: " + data.EndpointPort.ToString();
            }
            else
            {
                DataLinkPortLabel.Content = "Baud: " + data.SerialPortBaud.ToString();
            }
        }

        public void ConfigureDataMenu()
        {
            DataBitrate.ShowSetting(false);
        }

        public void ShowData(MidaBexDevice device)
        {
            // Updates are ignored for any device other than the selected one, or while that device
            // is offline or has no data settings, so another device's data never reaches these
            // controls.
            if (_viewModel.SelectedDevice is null || device.Serial != _viewModel.SelectedDevice.Serial
                || !_viewModel.SelectedDevice.IsOnline || device.Settings is null || device.Settings.Data is null)
            {
                return;
            }

            DataCapability data = device.Settings.Data;

            DataBitrate.BitrateIn = data.BitrateIn.ToString() ?? "";
            DataBitrate.BitrateOut = data.BitrateOut.ToString() ?? "";

            // JSON channel configuration switches the view to the multi-channel panel. Without it,
            // the single endpoint's status and address are shown.
            if (data.Json != null)
            {
                MultiChannelParent.Visibility = Visibility.Visible;
                SingleChannelParent.Visibility = Visibility.Collapsed;
                // While the wizard is open it is refreshed and supplies the count. Otherwise the
                // count is parsed from the device's JSON.
                _wizard?.Refresh();
                ConfiguredChannelsLabel.Content = string.Format("Configured Channels: {0}", _wizard != null ? _wizard?.GetChannelsCount() : DataConfigWizard.GetChannelCount(data.Json));
            }
            else
            {
                MultiChannelParent.Visibility = Visibility.Collapsed;
                SingleChannelParent.Visibility = Visibility.Visible;
                DataLinkStatusLabel.Content = "Status: " + data.Status;
                SetDataEndpointInfo(data);
            }

            /// Latency Slider
            if (DataLatencySlider.IsValueChanging == false)
            {
                // Sliders are left alone while the user is moving them. The device latency snaps
                // to the nearest allowed value. The long casts keep the subtraction from
                // overflowing, and because OrderBy is stable, a tie goes to the earlier array
                // entry. For example, if the allowed values were 20 and 40 and the device reported
                // 30, both would be 10 away and 20 would be chosen.
                int closestLatency = FenraNorLib.DeviceSettings.Allowed_Latencies.OrderBy(v => Math.Abs((long)v - (long)data.Latency)).First();
                int index = Array.IndexOf(FenraNorLib.DeviceSettings.Allowed_Latencies, closestLatency);
                DataLatencySlider.SetIndex(index);
            }

            /// Data Fec Slider
            if (DataFecSlider.IsValueChanging == false)
            {
                // The FEC level is used directly as the slider index, matching SendDataFec, which
                // receives the index.
                DataFecSlider.SetIndex(data.FecLevel);
            }
        }

        private void ConfigureDataLink_Click(object sender, RoutedEventArgs e)
        {
            if (sender == btnConfigureData && (_viewModel.SelectedDevice.Settings != null))
            {
                var data = _viewModel.SelectedDevice.Settings.Data;
                if (data != null)
                {
                    // Type 0 means a network endpoint and 1 means serial; ValidateDataLinkInput
                    // branches on the same codes.
                    var type = UserSettingsValidator.ValidateIPv4(data.Endpoint) ? 0 : 1;
                    var popup = new DataLinkPopup(type, "Configure Data Link for " + _viewModel.SelectedDevice.Serial);
                    popup.Address = data.Endpoint;
                    popup.AddressField.Text = data.Endpoint;
                    // Places the caret after the prefilled address.
                    popup.AddressField.CaretIndex = popup.AddressField.Text.Length;
                    popup.Port = data.EndpointPort.ToString();
                    popup.Baud = data.SerialPortBaud.ToString();
                    popup.Owner = MainWindow.Instance;
                    // The validator is attached only for the dialog's lifetime and detached once
                    // it closes, whatever the result.
                    popup.ValidateInputField += ValidateDataLinkInput;
                    popup.ShowDialog();

                    if (popup.DialogResult != null && popup.DialogResult == true)
                    {
                        // After a successful send, Settings.Data is read again rather than reusing
                        // the earlier reference, and the labels are redrawn from it.
                        if (_viewModel.SendDataEndpoint(popup.AddressField.Text, popup.Port, popup.Baud))
                        {
                            data = _viewModel.SelectedDevice.Settings.Data;
                            SetDataEndpointInfo(data);
                        }
                    }
                    popup.ValidateInputField -= ValidateDataLinkInput;
                }
            }
        }

        bool ValidateDataLinkInput(int type, InputField field, DataLinkPopup popup)
        {
            // Returns ShowError's result for the field, and a null errorText means the field
            // passed. Checks run in order, and the first failure sets the message.
            string errorText = null;
            if (popup.AddressField == field)
            {
                if (string.IsNullOrEmpty(field.Text))
                {
                    errorText = "The address field cannot be empty.";
                }

                else if (string.IsNullOrWhiteSpace(field.Text))
                {
                    errorText = "The address field cannot only contain whitespaces.";
                }

                else if (field.Text.Length < 4)
                {
                    errorText = "The minimum address length is 4 characters.";
                }

                // Validate UDP address.
                else if (type == 0)
                {
                    if (UserSettingsValidator.ValidateIPv4(field.Text) == false)
                    {
                        errorText = "Invalid UDP address entered.";
                    }
                }

                // Validate serial address.
                else if (type == 1)
                {
                    // A serial address passes only if it starts with "/dev/", "COM" or "/com/",
                    // compared case-sensitively, so "com3" is rejected.
                    if (!field.Text.StartsWith("/dev/") && !field.Text.StartsWith("COM") && !field.Text.StartsWith("/com/"))
                    {
                        errorText = "Serial address must start with either \"/dev/\", \"COM\" \"/com/\".";
                    }
                }

                return UserSettingsValidator.ShowError(field, errorText);
            }
            else if (popup.PortField == field)
            {
                if (string.IsNullOrEmpty(field.Text))
                {
                    errorText = "The port field cannot be empty.";
                }
                else if (string.IsNullOrWhiteSpace(field.Text))
                {
                    errorText = "The port field cannot only contain whitespaces.";
                }
                else if (Regex.IsMatch(field.Text, "^[0-9]+$") == false)
                {
                    errorText = "Only numbers are allowed.";
                }
                // Validate UDP port.
                else if (type == 0)
                {
                    // The digits-only check does not bound size. Text such as "99999999999" fails
                    // TryParse and leaves 0, which falls below 2000 and is rejected.
                    Int32.TryParse(field.Text, out int port);
                    // Accepts 2000 to 40000 inclusive, except 8080, 5600 and 5601.
                    if (port == 8080 || port == 5600 || port == 5601 || port > 40000 || port < 2000)
                    {
                        errorText = "Port must be within 2000 to 40000 range and not 8080, 5600 or 5601.";
                    }
                }

                // Validate serial baud rate.
                else // Serial
                {
                    // This follows the same path as the port: an unparsable number becomes 0 and
                    // fails the 110 minimum. For example, 9600 passes and 230400 fails.
                    Int32.TryParse(field.Text, out int baud);
                    if (baud < 110 || baud > 115200)
                    {
                        errorText = "Baud rate must be within 110 and 115200 range.";
                    }
                }

                return UserSettingsValidator.ShowError(field, errorText);
            }

            // Any other field has no rules, so its error display is cleared.
            return UserSettingsValidator.ShowError(field, null);
        }

        private void ConfigureDataIO_Click(object sender, RoutedEventArgs e)
        {
            // Nothing opens when the selected device has no settings.
            if (_viewModel.SelectedDevice.Settings is null)
            {
                return;
            }

            _wizard = new DataConfigWizard(_viewModel);
            _wizard.Owner = MainWindow.Instance;
            // The label is filled before ShowDialog, which blocks until the wizard closes.
            ConfiguredChannelsLabel.Content = string.Format("Configured Channels: {0}", _wizard.GetChannelsCount());
            _wizard.ShowDialog();

            // Clearing the field makes ShowData count channels from the device JSON again.
            _wizard = null;
        }
    }
}
