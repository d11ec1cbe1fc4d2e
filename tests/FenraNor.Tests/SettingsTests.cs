/*
 * Checks the guards that stop a DeviceSettingsViewModel Send method before any command is built.
 * While IsUpdatingDevice is set the controls' toggles change nothing. A setting the device never
 * reported, left null, is not sent. An audio device change flagged with IsManualAudioDeviceChange
 * is refused, and an input index or output the device lacks is refused. Each test pairs a device
 * with a new view model through ViewModelFor, then checks either the false return or that the
 * device's settings kept their values.
 */
using FenraNor.Settings;
using FenraNorLib;
using Xunit;

namespace FenraNor.Tests
{
    /// <summary>
    /// The rules of the device settings view model that decide whether a change goes out at all.
    /// A change that goes out is sent through CSEngine, a WPF HwndHost, so the sending paths, the
    /// settings panel, the data channel wizard and the PTZ control load WPF and are not reached
    /// here. The device reports that fill the settings are the library's tests.
    /// </summary>
    public class SettingsTests
    {
        private static DeviceSettingsViewModel ViewModelFor(MidaBexDevice device)
        {
            // Only SelectedDevice is set; no other state is shared between tests.
            return new DeviceSettingsViewModel { SelectedDevice = device };
        }

        [Fact]
        public void FillingTheControlsFromTheDeviceSendsNoToggleBack()
        {
            var encoder = new Encoder { Serial = "E1" };
            // Every setting starts reported as off or 0, so a value sent through would show as a
            // change.
            encoder.Settings.Encode = new EncodeCapability { IsProModeOn = false, IsOsdOn = false, IsAutoModeOn = false, FixedBitrate = 0 };
            var headset = new Headset { Serial = "H1" };
            headset.Settings.Audio = new AudioCapability();
            DeviceSettingsViewModel encoderSettings = ViewModelFor(encoder);
            DeviceSettingsViewModel headsetSettings = ViewModelFor(headset);
            // Set while the view model fills its controls from the device, so the toggles below
            // come from the device and must change nothing.
            encoderSettings.IsUpdatingDevice = true;
            headsetSettings.IsUpdatingDevice = true;

            encoderSettings.SendProMode(true);
            encoderSettings.SendOsd(true);
            encoderSettings.SendAutoMode(true);
            encoderSettings.SendQualityEnhancement(true);
            headsetSettings.SendCameraTorch(true);
            headsetSettings.SendAudioPassthrough(true);

            EncodeCapability encode = encoder.Settings.Encode;
            Assert.Equal((false, false, false, 0), (encode.IsProModeOn, encode.IsOsdOn, encode.IsAutoModeOn, encode.FixedBitrate));
            Assert.False(headset.IsTorchOn);
            Assert.False(headset.Settings.Audio.IsPassthrough);
        }

        [Fact]
        public void SettingsTheDeviceDoesNotReportAreNotSent()
        {
            var encoder = new Encoder { Serial = "E2" };
            // A fresh capability leaves every setting null, meaning the device never reported it.
            encoder.Settings.Encode = new EncodeCapability();
            DeviceSettingsViewModel settings = ViewModelFor(encoder);

            settings.SendProMode(true);
            settings.SendOsd(true);
            settings.SendAutoMode(true);
            settings.SendQualityEnhancement(true);

            EncodeCapability encode = encoder.Settings.Encode;
            Assert.Null(encode.IsProModeOn);
            Assert.Null(encode.IsOsdOn);
            Assert.Null(encode.IsAutoModeOn);
            Assert.Null(encode.FixedBitrate);
        }

        [Fact]
        public void AudioDeviceChangeFromTheDeviceIsNeitherSentNorStored()
        {
            const string devices = "DS_1!Speakers!0!a_0!Headphones!0!b_2!Microphone!1!c_DE";
            var nodecom = new Nodecom { Serial = "N1" };
            nodecom.Settings.Audio.DevList = devices;
            DeviceSettingsViewModel settings = ViewModelFor(nodecom);
            // With IsManualAudioDeviceChange set, each index change is refused and DevList is not
            // rewritten.
            settings.IsManualAudioDeviceChange = true;

            Assert.False(settings.SendSpeakerIndex(1));
            Assert.False(settings.SendMicrophoneIndex(0));
            Assert.False(settings.SendMonitorIndexAndValue(1, true));
            Assert.Equal(devices, nodecom.Settings.Audio.DevList);
        }

        [Fact]
        public void CommandsForInputsOrOutputsTheDeviceLacksAreRefused()
        {
            var encoder = new Encoder { Serial = "E3" };
            encoder.Settings.Encode = new EncodeCapability { Selected = new() { new EncodeInput { Name = "HDMI1" } } };
            DeviceSettingsViewModel settings = ViewModelFor(encoder);

            // Only input 0 exists, and outputs belong to decoders.
            Assert.False(settings.SendVideoInputName(1, "HDMI2"));
            Assert.False(settings.SendUdpOutput(0, "127.0.0.1:5000"));
            Assert.False(settings.SendRtpOutput(0, "127.0.0.1:5002"));
            Assert.False(ViewModelFor(new Headset { Serial = "H2" }).SendVideoInputName(0, "HDMI1"));
            // A headset has no selectable video inputs, and a null device has no settings at all,
            // so both are refused.
            Assert.False(ViewModelFor(null).SendVideoInputName(0, "HDMI1"));
        }
    }
}
