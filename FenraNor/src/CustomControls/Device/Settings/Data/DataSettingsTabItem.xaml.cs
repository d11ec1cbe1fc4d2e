/*
 * Shows and edits a device's data-link settings in a tab and sends changes back through the view
 * model given to SetViewModel. ShowData fills the labels and sliders from the selected device's
 * Settings.Data, while slider moves and dialog results go out through the view model's Send
 * methods. Data with a Json value is shown as multi-channel and is configured in a modal
 * DataConfigWizard. Other data is shown as a single link whose endpoint is edited in a
 * DataLinkPopup, and ValidateDataLinkInput checks the popup's fields as they change.
 */
using FenraNor.Settings;
using FenraNor.Windows;
using FenraNorLib;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace FenraNor.CustomControls.Device.Settings.Data
{
    /// <summary>
    /// Interaction logic for DataSettingsTabItem.xaml
    /// </summary>
    public partial class DataSettingsTabItem : UserControl
    {
        /// <summary>
        /// Set only through SetViewModel. The slider handlers, ShowData and both click handlers use
        /// it without a null check, so it must be set before any of them runs.
        /// </summary>
        private DeviceSettingsViewModel _viewModel;
        /// <summary>
        /// Non-null only while ConfigureDataIO_Click's modal wizard is open, which lets ShowData
        /// refresh that wizard and take its channel count.
        /// </summary>
        private DataConfigWizard _wizard;

        public void SetViewModel(DeviceSettingsViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        /// <summary>
        /// The slider index itself is sent as the FEC level, matching ShowData, which sets the
        /// slider index from FecLevel.
        /// </summary>
        private void DataFecSlider_ValueChangedTriggered(int index, string value)
        {
            _viewModel.SendDataFec(index);
        }

        private void DataLatencySlider_ValueChangedTriggered(int index, string value)
        {
            // The latency slider's text value, not its index, is parsed and sent; int.Parse throws
            // if that text is not a whole number.
            int latency = int.Parse(value);
            _viewModel.SendDataLatency(latency);
        }

        public DataSettingsTabItem()
        {
            InitializeComponent();

            // The slider steps are the allowed latencies, which ShowData snaps the device's value to.
            DataLatencySlider.ConversionLookup = string.Join(",", DeviceSettings.Allowed_Latencies);
            DataLatencySlider.ValueChangedTriggered += DataLatencySlider_ValueChangedTriggered;
            DataFecSlider.ValueChangedTriggered += DataFecSlider_ValueChangedTriggered;

            // Both sliders ask Control_IsAllowedToUpdate, which answers false while the view model
            // reports IsUpdatingDevice.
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

        private bool Control_IsAllowedToUpdate()
        {
            return !_viewModel.IsUpdatingDevice;
        }

        public void ShowDevice(MidaBexDevice device, bool newDeviceSelected)
        {
            ConfigureDataMenu();
        }

        /// <summary>
        /// A dotted IPv4 endpoint is shown with its port; any other endpoint, such as a serial
        /// device name, is labelled with its baud rate instead. Null data leaves the labels as they
        /// were.
        /// </summary>
        private void SetDataEndpointInfo(DataCapability data)
        {
            if (data == null)
                return;

            DataLinkEndpointLabel.Content = $"Endpoint: {data.Endpoint}";
            bool isIp = UserSettingsValidator.ValidateIPv4(data.Endpoint);
            if (isIp)
                DataLinkPortLabel.Content = $"Port: {data.EndpointPort}";
            else
                DataLinkPortLabel.Content = $"Baud: {data.SerialPortBaud}";
        }

        public void ConfigureDataMenu()
        {
            DataBitrate.ShowSetting(false);
        }

        public void ShowData(MidaBexDevice device)
        {
            // Ignores reports for any device other than the selected one, and does nothing while
            // the selected device is offline or has no data settings, so a stale or partial report
            // leaves the tab unchanged.
            if (_viewModel.SelectedDevice == null || device.Serial != _viewModel.SelectedDevice.Serial || !_viewModel.SelectedDevice.IsOnline || device.Settings == null || device.Settings.Data == null)
                return;

            var data = device.Settings.Data;
            DataBitrate.BitrateIn = data.BitrateIn.ToString() ?? "";
            DataBitrate.BitrateOut = data.BitrateOut.ToString() ?? "";

            // A Json value marks multi-channel data, so the single-link status and endpoint labels
            // are hidden. The open wizard, if any, is refreshed and supplies the channel count;
            // otherwise the count is computed from the Json.
            if (data.Json != null)
            {
                MultiChannelParent.Visibility = Visibility.Visible;
                SingleChannelParent.Visibility = Visibility.Collapsed;

                _wizard?.Refresh();
                ConfiguredChannelsLabel.Content = $"Configured Channels: {_wizard?.GetChannelsCount() ?? DataConfigWizard.GetChannelCount(data.Json)}";
            }
            else
            {
                MultiChannelParent.Visibility = Visibility.Collapsed;
                SingleChannelParent.Visibility = Visibility.Visible;

                DataLinkStatusLabel.Content = $"Status: {data.Status}";
                SetDataEndpointInfo(data);
            }

            // Skipped while the user is dragging, so a device report doesn't move the slider in
            // the middle of a change.
            if (!DataLatencySlider.IsValueChanging)
            {
                // Picks the allowed latency nearest the device value, with the difference computed
                // in long arithmetic. With allowed values 50, 100 and 200 and a device value of
                // 140, the distances are 90, 40 and 60, so index 1 is chosen. On a tie OrderBy
                // keeps list order, so the earlier value wins.
                int closestLatency = DeviceSettings.Allowed_Latencies.OrderBy(v => Math.Abs((long)v - data.Latency)).First();
                int index = Array.IndexOf(DeviceSettings.Allowed_Latencies, closestLatency);
                DataLatencySlider.SetIndex(index);
            }

            if (!DataFecSlider.IsValueChanging)
            {
                DataFecSlider.SetIndex(data.FecLevel);
            }
        }

        private void ConfigureDataLink_Click(object sender, RoutedEventArgs e)
        {
            if (sender == btnConfigureData)
            {
                if (_viewModel.SelectedDevice.Settings == null)
                {
                    return;
                }

                var data = _viewModel.SelectedDevice.Settings.Data;
                if (data != null)
                {
                    // Mode 0 is picked for an IPv4 endpoint and 1 otherwise, the same numbers
                    // ValidateDataLinkInput treats as IP and serial.
                    var popup = new DataLinkPopup(UserSettingsValidator.ValidateIPv4(data.Endpoint) ? 0 : 1, $"Configure Data Link for {_viewModel.SelectedDevice.Serial}");
                    popup.Address = data.Endpoint;
                    popup.AddressField.Text = data.Endpoint;
                    // The caret goes to the end of the prefilled address so editing continues
                    // after it.
                    popup.AddressField.CaretIndex = popup.AddressField.Text.Length;
                    popup.Port = data.EndpointPort.ToString();
                    popup.Baud = data.SerialPortBaud.ToString();
                    popup.Owner = MainWindow.Instance;
                    // The validator is attached only for this dialog and detached once it closes.
                    popup.ValidateInputField += ValidateDataLinkInput;
                    popup.ShowDialog();
                    if (popup.DialogResult != null && popup.DialogResult.Value)
                    {
                        // Labels are refreshed only when the view model reports success, and Data
                        // is re-read from the selected device rather than taken from the earlier
                        // reference.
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

        /// <summary>
        /// Returns whatever UserSettingsValidator.ShowError returns for the field, passing null as
        /// the message when every check passes. Empty text is tested before whitespace because
        /// IsNullOrWhiteSpace is also true for empty text.
        /// </summary>
        private bool ValidateDataLinkInput(int type, InputField field, DataLinkPopup popup)
        {
            string errorMessage = null;

            if (popup.AddressField == field)
            {
                if (string.IsNullOrEmpty(field.Text))
                    errorMessage = "The address field cannot be empty.";
                else if (string.IsNullOrWhiteSpace(field.Text))
                    errorMessage = "The address field cannot only contain whitespaces.";
                else if (field.Text.Length < 4)
                    errorMessage = "The minimum address length is 4 characters.";
                else
                {
                    if (type == 0) //IP
                    {
                        if (!UserSettingsValidator.ValidateIPv4(field.Text))
                        {
                            errorMessage = "Invalid UDP address entered.";
                        }

                    }
                    else if (type == 1 && !(field.Text.StartsWith("/dev/") || field.Text.StartsWith("COM") || field.Text.StartsWith("/com/")))
                        errorMessage = "Serial address must start with either \"/dev/\", \"COM\" \"/com/\".";
                }
                return UserSettingsValidator.ShowError(field, errorMessage);
            }
            else if (popup.PortField == field)
            {
                // In serial mode this field holds the baud rate. TryParse yields 0 for a digit
                // string too large for int, which then fails the lower bound: 99999999999 becomes
                // 0, below both 2000 and 110.
                if (string.IsNullOrEmpty(field.Text))
                    errorMessage = "The port field cannot be empty.";
                else if (string.IsNullOrWhiteSpace(field.Text))
                    errorMessage = "The port field cannot only contain whitespaces.";
                else if (!Regex.IsMatch(field.Text, "^[0-9]+$"))
                    errorMessage = "Only numbers are allowed.";
                else if (type == 0)
                {
                    int.TryParse(field.Text, out int port);
                    if (port == 8080 || port == 5600 || port == 5601 || port > 40000 || port < 2000)
                        errorMessage = "Port must be within 2000 to 40000 range and not 8080, 5600 or 5601.";
                }
                else
                {
                    int.TryParse(field.Text, out int baud);
                    if (baud < 110 || baud > 115200)
                        errorMessage = "Baud rate must be within 110 and 115200 range.";
                }
                return UserSettingsValidator.ShowError(field, errorMessage);
            }

            // Any other field has its error cleared.
            return UserSettingsValidator.ShowError(field, null);
        }

        /// <summary>
        /// The label is set from the new wizard before ShowDialog blocks. Clearing _wizard
        /// afterwards makes ShowData count channels from the Json again.
        /// </summary>
        private void ConfigureDataIO_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SelectedDevice.Settings == null)
                return;

            _wizard = new DataConfigWizard(_viewModel);
            _wizard.Owner = MainWindow.Instance;

            ConfiguredChannelsLabel.Content = $"Configured Channels: {_wizard.GetChannelsCount()}";

            _wizard.ShowDialog();

            _wizard = null;
        }
    }
}
