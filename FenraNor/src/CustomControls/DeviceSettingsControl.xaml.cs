/*
 * Builds the device settings panel and keeps it in step with the selected device. The constructor
 * joins each slider, check box, output list and button to a send method on the shared view model.
 * ShowDevice records the selection and then fills every control through ShowDeviceSettings, which
 * returns early unless the device is the one last passed to SetSelectedDevice, so selection must
 * come first. While filling, IsUpdatingDevice is raised so the sliders' IsAllowedToUpdate guard
 * refuses to send. Encoder input rows are reused, added or trimmed to match the device's inputs,
 * and the audio device string is parsed into the speaker, microphone and monitor lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenraNor.Settings;
using FenraNorLib;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// The settings panel of DeviceHolder. It shows the settings controls that the selected
    /// device's capabilities call for, fills them from the device's settings, and joins their
    /// events to the view model, which sends each change to the device.
    /// </summary>
    public partial class DeviceSettingsControl : UserControl
    {
        /// <summary>
        /// One view model serves this control and its child settings controls, so all of them see
        /// the same selected device and the same IsUpdatingDevice flag.
        /// </summary>
        private readonly DeviceSettingsViewModel _viewModel = new DeviceSettingsViewModel();

        public DeviceSettingsControl()
        {
            InitializeComponent();

            // The children get the view model here, before any of their events can fire.
            InputModeControl.SetViewModel(_viewModel);
            DisplayModeSettings.SetViewModel(_viewModel);
            DataSettings.SetViewModel(_viewModel);
            VideoBitrate.SendBitrate += _viewModel.SendBitrate;

            // A device without decode settings or output lists yields an empty list, so the
            // outputs control is never handed null.
            UdpOutputs.RetrieveConfiguration += () => _viewModel.SelectedDevice?.Settings?.Decode?.UdpDataOutputs ?? new List<string>();
            // The list is read when the edit is requested, so the edit works on the device's
            // current outputs.
            UdpOutputs.EditField += index => EditOutput(index, _viewModel.SelectedDevice?.Settings?.Decode?.UdpDataOutputs, "UDP Data Output", _viewModel.SendUdpOutput);
            RtpOutputs.RetrieveConfiguration += () => _viewModel.SelectedDevice?.Settings?.Decode?.RtpVideoOutputs ?? new List<string>();
            RtpOutputs.EditField += index => EditOutput(index, _viewModel.SelectedDevice?.Settings?.Decode?.RtpVideoOutputs, "RTP Video Output", _viewModel.SendRtpOutput);

            // The latency slider's steps are the allowed latencies; ShowVideoSettings snaps the
            // device's latency to the nearest one.
            LatencySlider.ConversionLookup = string.Join(",", DeviceSettings.Allowed_Latencies);
            var sliders = new Dictionary<SliderWithText, Action<int>>
            {
                [LatencySlider] = _viewModel.SendLatency,
                [ZoomSlider] = _viewModel.SendCameraZoom,
                [AudioQualitySlider] = _viewModel.SendAudioQuality,
                [SpeakerVolumeSlider] = _viewModel.SendSpeakerVolume,
                [MicrophoneVolumeSlider] = _viewModel.SendMicrophoneVolume,
                [MonitorVolumeSlider] = _viewModel.SendMonitorVolume
            };
            foreach (var slider in sliders)
            {
                // The foreach variable is fresh in each iteration, so each lambda sends to its own
                // slider's method. int.Parse throws if the slider text is not an integer.
                slider.Key.ValueChangedTriggered += (index, value) => slider.Value(int.Parse(value));
                // This guard makes every slider refuse to send while ShowDeviceSettings fills the
                // controls.
                slider.Key.IsAllowedToUpdate += () => !_viewModel.IsUpdatingDevice;
            }

            // Click is raised by the user only, so filling the boxes from the device sends nothing.
            var toggles = new Dictionary<CheckBox, Action<bool>>
            {
                [ProModeCheckBox] = _viewModel.SendProMode,
                [OsdCheckBox] = _viewModel.SendOsd,
                [AutoModeCheckBox] = _viewModel.SendAutoMode,
                [QualityCheckBox] = _viewModel.SendQualityEnhancement,
                [AvrCheckBox] = _viewModel.SendAvr,
                [UdpVideoOutCheckBox] = _viewModel.ToggleUdpVideoOut,
                [CameraCheckBox] = _viewModel.SendInternalCamera,
                [TorchCheckBox] = _viewModel.SendCameraTorch,
                [PassthroughCheckBox] = _viewModel.SendAudioPassthrough
            };
            foreach (var toggle in toggles)
            {
                // An indeterminate box (IsChecked null) is sent as false.
                toggle.Key.Click += (sender, e) => toggle.Value(toggle.Key.IsChecked == true);
            }

            AudioRefreshButton.Click += (sender, e) => _viewModel.SendAudioDeviceRefresh();
        }

        public void SetSelectedDevice(MidaBexDevice device)
        {
            // ShowDeviceSettings compares against this reference, so a different object for the
            // same device is not shown.
            _viewModel.SelectedDevice = device;
        }

        /// <summary>
        /// A newly selected device gets new encoder input controls; the same device keeps them.
        /// </summary>
        public void ShowDevice(MidaBexDevice device, bool newDeviceSelected)
        {
            SetSelectedDevice(device);
            // Only a new selection resets PTZ and drops the input rows, so ShowEncoderInputs
            // builds them again for the new device.
            if (newDeviceSelected)
            {
                ResetPtz();
                EncoderInputsParent.Children.Clear();
            }

            SettingsParent.Visibility = Visibility.Visible;
            DataSettings.ShowDevice(device, newDeviceSelected);
            ShowDeviceSettings(device);
        }

        public void HideDevice()
        {
            SettingsParent.Visibility = Visibility.Collapsed;
            ResetPtz();
        }

        public void EnableControl()
        {
            DataSettings.EnableControl();
        }

        public void DisableControl()
        {
            DataSettings.DisableControl();
            ResetPtz();
        }

        public void UpdatePtzNotification(string notification)
        {
            foreach (EncoderInputControl input in EncoderInputsParent.Children)
            {
                input.ShowPtzError(notification);
            }
        }

        /// <summary>
        /// Fills the controls from the device's settings. Only the selected device is shown. The
        /// view model sends nothing while the controls are being filled.
        /// </summary>
        public void ShowDeviceSettings(MidaBexDevice device)
        {
            // The comparison is by reference, not by serial.
            if (device == null || device != _viewModel.SelectedDevice)
            {
                return;
            }

            // Both flags stay raised until every control, DataSettings included, has been filled,
            // and are lowered afterwards.
            _viewModel.IsUpdatingDevice = true;
            _viewModel.IsManualAudioDeviceChange = true;

            // Missing settings become an empty DeviceSettings so video reading can go on; audio
            // gets null and its section is hidden.
            ShowVideoSettings(device, device.Settings ?? new DeviceSettings());
            ShowAudioSettings(device.Settings?.Audio);
            // The data tab is shown only for NSData devices; ShowData itself returns when the
            // device has no data settings.
            Show(DataSettings, device is NSData);
            DataSettings.ShowData(device);

            _viewModel.IsManualAudioDeviceChange = false;
            _viewModel.IsUpdatingDevice = false;
        }

        private void ShowVideoSettings(MidaBexDevice device, DeviceSettings settings)
        {
            EncodeCapability encode = settings.Encode;
            DecodeCapability decode = settings.Decode;
            Headset headset = device as Headset;

            // A device that is not an Encoder passes null here, so its rows show resolution and
            // frame rate only.
            ShowEncoderInputs(device as Encoder, encode?.Selected ?? new List<EncodeInput>());

            Show(DecodeSettings, decode != null);
            if (decode != null)
            {
                // InputMode and DisplayMode fill themselves only while visible, and may hide again.
                InputModeControl.Visibility = Visibility.Visible;
                // The first connected Encoder is passed, or null when the device has none.
                InputModeControl.UpdateInputModeVisibility(DataManager.Instance.GetAllConnections(device).FirstOrDefault(peer => peer is Encoder));
                InputModeControl.Configure();
                DisplayModeSettings.Visibility = Visibility.Visible;
                DisplayModeSettings.Configure();
                // Nearest allowed latency: with 20, 50 and 100 allowed and a decode latency of 60,
                // the distances are 40, 10 and 40, so 50 at index 1 is shown. First throws if the
                // list is empty.
                int latency = DeviceSettings.Allowed_Latencies.OrderBy(v => Math.Abs((long)v - decode.Latency)).First();
                ShowIndex(LatencySlider, Array.IndexOf(DeviceSettings.Allowed_Latencies, latency));
                Show(UdpOutputs, decode.UdpDataOutputs != null);
                UdpOutputs.Configure();
                Show(RtpOutputs, decode.RtpVideoOutputs != null);
                RtpOutputs.Configure();
            }

            // The rates are those of the decoding side when there is one; the setting is shown
            // where the device keeps a bitrate of its own.
            Capability video = (Capability)decode ?? encode;
            Show(VideoBitrate, video != null);
            VideoBitrate.BitrateIn = video?.BitrateIn.ToString() ?? "";
            VideoBitrate.BitrateOut = video?.BitrateOut.ToString() ?? "";
            // The bitrate setting comes from the decoder when there is one, else from a headset;
            // other devices hide it.
            int? bitrate = decode?.Bitrate ?? headset?.Bitrate;
            VideoBitrate.ShowSetting(bitrate != null);
            if (bitrate != null)
            {
                VideoBitrate.ApplyBitrateFromRemote(bitrate.Value);
            }

            ShowValue(ProModeCheckBox, encode?.IsProModeOn);
            ShowValue(OsdCheckBox, encode?.IsOsdOn ?? decode?.IsOsdOn);
            ShowValue(AutoModeCheckBox, encode?.IsAutoModeOn);
            // A FixedBitrate of 1 checks the box, any other value leaves it unchecked, and null
            // hides it.
            ShowValue(QualityCheckBox, encode?.FixedBitrate == null ? null : encode.FixedBitrate == 1);
            ShowValue(AvrCheckBox, decode?.Live);
            // UDP video out is a setting of this computer's user, shown on this device only.
            ShowValue(UdpVideoOutCheckBox, device.Serial == DataManager.Instance.Serial
                ? ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey)?.IsUdpVideoPassOn ?? false
                : null);

            // A SelectedCamera of 1 checks the box; non-headsets hide it.
            ShowValue(CameraCheckBox, headset == null ? null : headset.SelectedCamera == 1);
            ShowValue(TorchCheckBox, headset?.IsTorchOn);
            Show(ZoomSlider, headset != null);
            if (headset != null)
            {
                // Zoom levels start at 1 while slider indexes start at 0, so level 1 is index 0.
                ShowIndex(ZoomSlider, (int)headset.ZoomLevel - 1);
            }
        }

        /// <summary>
        /// One EncoderInputControl per encoded input. Aspect ratios, input names and PTZ belong
        /// to an encoder; other devices show resolution and frame rate only.
        /// </summary>
        private void ShowEncoderInputs(Encoder encoder, List<EncodeInput> selected)
        {
            // Surplus rows are removed from the end, each one's PTZ reset before it goes.
            while (EncoderInputsParent.Children.Count > selected.Count)
            {
                ((EncoderInputControl)EncoderInputsParent.Children[^1]).ptzControl.Reset();
                EncoderInputsParent.Children.RemoveAt(EncoderInputsParent.Children.Count - 1);
            }

            while (EncoderInputsParent.Children.Count < selected.Count)
            {
                var input = new EncoderInputControl();
                // A row's index is its position, so row i always stands for selected[i].
                input.SetIndex(EncoderInputsParent.Children.Count);
                // Handlers are attached only to new rows; reused rows keep theirs, so none is
                // attached twice.
                input.SendValue += EncoderInput_SendValue;
                input.EditAddedInput += EncoderInput_EditAddedInput;
                EncoderInputsParent.Children.Add(input);
            }

            // The flag is static and covers every row at once; it is raised for the Configure
            // calls and lowered after the loop.
            EncoderInputControl.SetInputsChanging(true);
            for (int i = 0; i < selected.Count; i++)
            {
                var input = (EncoderInputControl)EncoderInputsParent.Children[i];
                input.Configure(EncoderInputControl.EventType.Resolution, selected[i].Resolution.ToString());
                input.Configure(EncoderInputControl.EventType.FrameRate, selected[i].Framerate.ToString());
                // -1 hides the aspect ratio.
                input.Configure(EncoderInputControl.EventType.AspectRatio, (encoder == null ? -1 : selected[i].AspectRatio ?? -1).ToString());
                Show(input.InputCombobox, encoder != null);
                if (encoder != null)
                {
                    ShowInputNames(input.InputCombobox, encoder.AvailableInput, selected[i].Name);
                    input.ConfigurePtz(encoder);
                }
            }
            EncoderInputControl.SetInputsChanging(false);
        }

        private static void ShowInputNames(ComboBox box, List<UriInput> inputs, string selectedName)
        {
            var items = box.ItemsSource as ObservableCollection<ComboBoxItem>;
            // The items are rebuilt only when the addresses differ in content or order; otherwise
            // the existing items are kept.
            if (items == null || !items.Select(item => item.Content as string).SequenceEqual(inputs.Select(input => input.Address)))
            {
                // Tag is the visibility of the item's delete button: only inputs added by address
                // can be deleted.
                items = new ObservableCollection<ComboBoxItem>(inputs.Select(input => new ComboBoxItem
                {
                    Content = input.Address,
                    Tag = input.IsHardware ? Visibility.Collapsed : Visibility.Visible
                }));
                box.ItemsSource = items;
            }
            // With no item matching the selected name the selection is cleared.
            box.SelectedItem = items.FirstOrDefault(item => item.Content as string == selectedName);
        }

        private void EncoderInput_SendValue(EncoderInputControl.EventType type, int index, string value)
        {
            // A failed parse leaves 0; the input name case uses the text itself, not this number.
            int.TryParse(value, out int number);
            bool isEncoder = _viewModel.SelectedDevice is Encoder;
            switch (type)
            {
                case EncoderInputControl.EventType.Resolution:
                    if (isEncoder)
                        _viewModel.SendResolutionMultiInput(index, number);
                    else
                        _viewModel.SendResolution(number);
                    break;
                case EncoderInputControl.EventType.FrameRate:
                    if (isEncoder)
                        _viewModel.SendFrameRateMultiInput(index, number);
                    else
                        _viewModel.SendFrameRate(number);
                    break;
                case EncoderInputControl.EventType.AspectRatio:
                    // Every input's flag goes out together; a flag is true where the ratio is not 1.
                    List<EncodeInput> selected = _viewModel.SelectedDevice.Settings.Encode.Selected;
                    // With ratios 1, 2 and 1 and input 2 changed to 3, the flags are false, true
                    // and true. This case reads Settings.Encode without a null check.
                    _viewModel.SendAspectRatioMultiInput(index, number, selected.Select((input, i) => (i == index ? number : input.AspectRatio) != 1).ToArray());
                    break;
                case EncoderInputControl.EventType.InputName:
                    // Sent in the device's form, which Encoder.UpdateSelectedInput reads back:
                    // "Hardware: 2" as "D_HW2", and ';' in place of ':' in an address.
                    _viewModel.SendVideoInputName(index, value.StartsWith("Hardware: ") ? "D_HW" + value.Substring("Hardware: ".Length) : value.Replace(':', ';'));
                    break;
            }
        }

        private void EncoderInput_EditAddedInput(string inputName)
        {
            // The panel is refilled only when the encoder reports the input as removed.
            if (_viewModel.SelectedDevice is Encoder encoder && encoder.RemoveInput(new UriInput { Address = inputName }))
            {
                ShowDeviceSettings(encoder);
            }
        }

        /// <summary>
        /// Only the outputs the device reports can be set. Returns the new text, or null when
        /// nothing was sent.
        /// </summary>
        private string EditOutput(int index, List<string> outputs, string header, Func<int, string, bool> send)
        {
            // Indexes past the reported list send nothing.
            if (outputs == null || index >= outputs.Count)
            {
                return null;
            }

            // The dialog title numbers outputs from 1, so index 0 reads "UDP Data Output 1".
            string text = Dialogs.Instance.IpPortOutputDialog(outputs[index], header + " " + (index + 1));
            // A send that reports failure also returns null.
            return text != null && send(index, text) ? text : null;
        }

        /// <summary>
        /// The device list is "DS_enabled!name!direction!field_..._DE". Direction 0 is an output
        /// (speaker, enabled 1; monitored, enabled 3) and 1 an input (microphone, enabled 2). Each
        /// kind is indexed among its own entries, as the view model counts them.
        /// </summary>
        private void ShowAudioSettings(AudioCapability audio)
        {
            Show(AudioSettings, audio != null);
            if (audio == null)
            {
                return;
            }

            Show(AudioQualitySlider, audio.Quality != null);
            ShowIndex(AudioQualitySlider, audio.Quality ?? 0);
            ShowValue(PassthroughCheckBox, audio.IsPassthrough);
            ShowVolume(SpeakerVolumeSlider, audio.PlayVol);
            ShowVolume(MicrophoneVolumeSlider, audio.CapVol);
            ShowVolume(MonitorVolumeSlider, audio.MonVol);

            Show(AudioDevicesParent, audio.DevList != null);
            // For "DS_1!Spk!0!x_2!Mic!1!y_DE" the split on '_' gives "DS", "1!Spk!0!x",
            // "2!Mic!1!y" and "DE"; entries with fewer than four fields, such as the markers, are
            // dropped.
            List<string[]> devices = (audio.DevList ?? "").Split('_').Select(item => item.Split('!')).Where(fields => fields.Length >= 4).ToList();
            List<string[]> outputs = devices.Where(fields => fields[2] == "0").ToList();
            // The selected speaker is the output whose enabled field is "1"; the microphone is the
            // input with "2".
            ShowAudioDevices(SpeakerCombobox, outputs, "1");
            ShowAudioDevices(MicrophoneCombobox, devices.Where(fields => fields[2] == "1").ToList(), "2");

            MonitorParent.Children.Clear();
            // One monitor box per output, checked when its enabled field is "3"; the Tag holds its
            // index among outputs only.
            for (int i = 0; i < outputs.Count; i++)
            {
                var box = new CheckBox { Content = outputs[i][1], IsChecked = outputs[i][0] == "3", Tag = i };
                // Tag and IsChecked are read at click time, so the box's current state is sent.
                box.Click += (sender, e) => _viewModel.SendMonitorIndexAndValue((int)box.Tag, box.IsChecked == true);
                MonitorParent.Children.Add(box);
            }
        }

        private static void ShowAudioDevices(ComboBox box, List<string[]> devices, string selectedFlag)
        {
            List<string> names = devices.Select(fields => fields[1]).ToList();
            // ItemsSource is replaced only when the names change, so an unchanged list is left
            // alone.
            if (!names.SequenceEqual(box.Items.Cast<string>()))
            {
                box.ItemsSource = names;
            }
            // FindIndex gives -1 when no entry carries the flag, which clears the selection.
            box.SelectedIndex = devices.FindIndex(fields => fields[0] == selectedFlag);
        }

        private void AudioDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = ((ComboBox)sender).SelectedIndex;
            // A cleared selection (-1) sends nothing.
            if (index < 0)
            {
                return;
            }

            // Any box other than the speaker box is handled as the microphone box.
            if (sender == SpeakerCombobox)
                _viewModel.SendSpeakerIndex(index);
            else
                _viewModel.SendMicrophoneIndex(index);
        }

        /// <summary>
        /// Volumes are shown in steps of 10.
        /// </summary>
        private static void ShowVolume(SliderWithText slider, int? volume)
        {
            Show(slider, volume != null);
            // The volume is rounded to the nearest ten and clamped: 47 gives 52 / 10 = 5, 100
            // gives 10, and null gives 0 with the slider hidden.
            ShowIndex(slider, Math.Clamp(((volume ?? 0) + 5) / 10, 0, 10));
        }

        /// <summary>
        /// Skipped while the user drags the slider, as in DataSettingsTabItem: SetIndex would end
        /// the drag's guard, and every further step of the drag would be sent.
        /// </summary>
        private static void ShowIndex(SliderWithText slider, int index)
        {
            if (!slider.IsValueChanging)
            {
                slider.SetIndex(index);
            }
        }

        private void ResetPtz()
        {
            foreach (EncoderInputControl input in EncoderInputsParent.Children)
            {
                input.ptzControl.Reset();
            }
        }

        private static void ShowValue(CheckBox box, bool? value)
        {
            Show(box, value != null);
            // Null both hides the box and leaves it unchecked.
            box.IsChecked = value == true;
        }

        private static void Show(UIElement element, bool isVisible)
        {
            // Collapsed elements take no layout space, so hidden settings leave no gaps.
            element.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
