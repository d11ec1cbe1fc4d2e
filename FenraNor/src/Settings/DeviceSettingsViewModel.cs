/*
 * Turns setting changes for SelectedDevice into "AICS,SET,command,...,serial,EOM" control strings
 * sent through the CSEngine singleton, then writes the same value into the device's cached
 * settings at once. Most senders go through SendControlMessage, which pairs each send with one
 * SettingsApplier.IncrementSkip call; SendDataEndpoint and the JSON data-channel path increment it
 * themselves, and SendAudioDeviceRefresh does not. Every public method does nothing or returns
 * false while SelectedDevice is null, and the IsUpdatingDevice and IsManualAudioDeviceChange flags
 * block two groups of senders. Audio device choices also rewrite the cached DevList string through
 * UpdateAudioDevice, and ToggleUdpVideoOut only edits and saves the user's server configuration.
 */
using FenraNorLib;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Converters;

namespace FenraNor.Settings
{
    public class DeviceSettingsViewModel
    {
        /// <summary>
        /// Target of every sender; its Serial is the last field before EOM in each message, and its
        /// runtime type picks which cached settings are updated.
        /// </summary>
        public MidaBexDevice SelectedDevice;
        /// <summary>
        /// While true, SendSpeakerIndex, SendMicrophoneIndex and SendMonitorIndexAndValue return
        /// false without sending or editing DevList.
        /// </summary>
        public bool IsManualAudioDeviceChange = false;
        /// <summary>
        /// While true, the boolean toggle senders (pro mode, OSD, auto mode, AVR, quality
        /// enhancement, audio passthrough, torch) send nothing; SendInternalCamera does not check
        /// it.
        /// </summary>
        public bool IsUpdatingDevice = false;

        /// <summary>
        /// The device argument only supplies the SettingsApplier whose skip count rises by one per
        /// message; the receiver is named solely by the serial inside the message text, and a null
        /// device sends nothing.
        /// </summary>
        private void SendControlMessage(MidaBexDevice device, string message)
        {
            if (device == null)
                return;
            CSEngine.Instance.SendControlMessage(message);
            device.SettingsApplier.IncrementSkip();
        }

        public void SendResolution(int value)
        {
            if (SelectedDevice == null)
                return;
            // Value 0 and any value not found in SupportedResolutions both send index 0.
            int resolutionIndex = 0;
            if (value != 0)
            {
                // The search starts at position 1, so entry 0 of the table is never matched.
                for (int j = 1; j < MidaBexDevice.SupportedResolutions.Length; j++)
                {
                    if (MidaBexDevice.SupportedResolutions[j] == value)
                    {
                        // The protocol index is the array position plus 9: a match at position 2
                        // sends 11.
                        resolutionIndex = j + 9;
                        break;
                    }
                }
            }
            SendControlMessage(SelectedDevice, "AICS,SET,VRES," + resolutionIndex + "," + SelectedDevice.Serial + ",EOM");

            // If we don't have encodes listed then update with current settings instead of waiting on device
            if (SelectedDevice is DDesktop || SelectedDevice is Headset)
            {
                // Only desktop and headset devices get the first encode entry updated here; other
                // device types keep their cached resolution, and an empty Selected list is left
                // alone.
                if (CheckForEncode(SelectedDevice) && SelectedDevice.Settings.Encode.Selected.Count > 0)
                {
                    SelectedDevice.Settings.Encode.Selected[0].Resolution = value;
                }
            }
        }

        private bool CheckForEncode(MidaBexDevice device)
        {
            // Checks the whole chain from device to Encode.Selected for null but not the list's
            // length, so callers still compare Count against their index.
            return (device != null && device.Settings != null && device.Settings.Encode != null && device.Settings.Encode.Selected != null);
        }

        public void SendResolutionMultiInput(int index, int value)
        {
            // GetType compares the exact runtime type, so only Encoder itself passes and a type
            // derived from it does not, unlike the is tests used elsewhere.
            if (SelectedDevice == null || SelectedDevice.GetType() != typeof(Encoder))
                return;

            int resolutionIndex = 0;
            if (value != 0)
            {
                for (int j = 1; j < MidaBexDevice.SupportedResolutions.Length; j++)
                {
                    if (MidaBexDevice.SupportedResolutions[j] == value)
                    {
                        resolutionIndex = j + 9;
                        break;
                    }
                }
            }
            // The input index goes before the resolution index; the message is sent even when
            // index is beyond the cached encode list, which is then not updated.
            SendControlMessage(SelectedDevice, "AICS,SET,VRES," + index + "," + resolutionIndex + "," + SelectedDevice.Serial + ",EOM");
            if (CheckForEncode(SelectedDevice) && SelectedDevice.Settings.Encode.Selected.Count > index)
            {
                SelectedDevice.Settings.Encode.Selected[index].Resolution = value;
            }
        }

        public void SendFrameRateMultiInput(int index, int value)
        {
            if (SelectedDevice == null || SelectedDevice.GetType() != typeof(Encoder))
                return;
            // The frame rate is sent as given, with no table lookup, after the input index.
            SendControlMessage(SelectedDevice, "AICS,SET,VFR," + index + "," + value + "," + SelectedDevice.Serial + ",EOM");
            if (CheckForEncode(SelectedDevice) && SelectedDevice.Settings.Encode.Selected.Count > index)
            {
                SelectedDevice.Settings.Encode.Selected[index].Framerate = value;
            }
        }

        /// <summary>
        /// Returns byteValue with bit pos forced to value: SetBit(5, 1, true) gives 7 and SetBit(7,
        /// 0, false) gives 6.
        /// </summary>
        private int SetBit(int byteValue, int pos, bool value)
        {
            int bit = value ? 1 : 0;
            return (byteValue & ~(1 << pos)) | (bit << pos);
        }

        public void SendAspectRatioMultiInput(int index, int value, bool[] allValues)
        {
            if (SelectedDevice == null || SelectedDevice.GetType() != typeof(Encoder))
                return;

            // Nothing is sent when index is outside the cached list, even though the mask itself
            // does not depend on index.
            if (CheckForEncode(SelectedDevice) && SelectedDevice.Settings.Encode.Selected.Count > index)
            {
                int byteValue = 0;
                // Bit j is set when allValues[j] is false, for every cached input, so allValues
                // needs at least Selected.Count entries; {true, false, true} gives mask 2.
                for (int j = 0; j < SelectedDevice.Settings.Encode.Selected.Count; j++)
                {
                    byteValue = SetBit(byteValue, j, !allValues[j]);
                }
                // The mask covers all inputs at once; index and value only choose which cached
                // entry stores the new aspect ratio.
                SendControlMessage(SelectedDevice, "AICS,SET,VAR," + byteValue + "," + SelectedDevice.Serial + ",EOM");
                SelectedDevice.Settings.Encode.Selected[index].AspectRatio = value;
            }
        }

        public bool SendVideoInputName(int index, string value)
        {
            if (!CheckForEncode(SelectedDevice))
            {
                return false;
            }
            if (SelectedDevice.Settings.Encode.Selected.Count <= index)
                return false;
            // The index is joined to VIN without a comma, so index 2 sends the command VIN2; no
            // cached name is updated here.
            SendControlMessage(SelectedDevice, "AICS,SET,VIN" + index + "," + value + "," + SelectedDevice.Serial + ",EOM");
            return true;
        }

        public void SendLatency(int value)
        {
            if (SelectedDevice == null)
                return;
            SendControlMessage(SelectedDevice, "AICS,SET,VCNL," + value + "," + SelectedDevice.Serial + ",EOM");

            // If we don't have encodes listed then update with current settings instead of waiting on device
            if (SelectedDevice is Decoder || SelectedDevice is DDesktop )
            {
                // Only decoder and desktop devices store the latency locally, in their decode
                // settings.
                if (SelectedDevice.Settings?.Decode != null)
                {
                    SelectedDevice.Settings.Decode.Latency = value;
                }
            }
        }

        public void SendFrameRate(int value)
        {
            if (SelectedDevice == null)
                return;
            SendControlMessage(SelectedDevice, "AICS,SET,VFR," + value + "," + SelectedDevice.Serial + ",EOM");

            // If we don't have encodes listed then update with current settings instead of waiting on device
            if (SelectedDevice is Headset || SelectedDevice is DDesktop)
            {
                // Headset and desktop store the rate in the first encode entry only when that list
                // exists and is non-empty.
                if (SelectedDevice.Settings?.Encode != null)
                {
                    if (SelectedDevice.Settings.Encode.Selected != null && SelectedDevice.Settings.Encode.Selected.Count > 0)
                    {
                        SelectedDevice.Settings.Encode.Selected[0].Framerate = value;
                    }
                }
            }
        }

        public void SendInternalCamera(bool isInternal)
        {
            if (SelectedDevice == null)
                return;

            Headset hs = SelectedDevice as Headset;
            if (hs != null)
            {
                // The command carries no on/off value; only the cached SelectedCamera records the
                // choice, 1 for internal and 0 otherwise, and non-headset devices are sent
                // nothing.
                SendControlMessage(SelectedDevice, "AICS,SET,VCAM," + SelectedDevice.Serial + ",EOM");
                hs.SelectedCamera = isInternal ? 1 : 0;
            }
        }

        public void SendProMode(bool isEnabled)
        {
            if (SelectedDevice == null || IsUpdatingDevice || SelectedDevice.Settings == null)
                return;

            int val = isEnabled ? 1 : 0;
            if (SelectedDevice is Encoder && SelectedDevice.Settings.Encode != null)
            {
                // While IsProModeOn is null nothing is sent or stored, so the toggle only acts
                // once the cached flag has a value.
                if (SelectedDevice.Settings.Encode.IsProModeOn != null)
                {
                    SendControlMessage(SelectedDevice, "AICS,SET,VPRO," + val + "," + SelectedDevice.Serial + ",EOM");
                    SelectedDevice.Settings.Encode.IsProModeOn = isEnabled;
                }
            }
        }

        public void SendOsd(bool isEnabled)
        {
            if (SelectedDevice == null || IsUpdatingDevice || SelectedDevice.Settings == null)
                return;

            int val = isEnabled ? 1 : 0;
            if (SelectedDevice is Encoder && SelectedDevice.Settings.Encode != null)
            {
                if (SelectedDevice.Settings.Encode.IsOsdOn != null)
                {
                    SendControlMessage(SelectedDevice, "AICS,SET,OSD," + val + "," + SelectedDevice.Serial + ",EOM");
                    SelectedDevice.Settings.Encode.IsOsdOn = isEnabled;
                    // Returning here keeps an encoder from reaching the decoder branch; an encoder
                    // whose IsOsdOn is null falls through, where the Decoder type test decides.
                    return;
                }
            }
            if (SelectedDevice is Decoder && SelectedDevice.Settings.Decode != null)
            {
                if (SelectedDevice.Settings.Decode.IsOsdOn != null)
                {
                    SendControlMessage(SelectedDevice, "AICS,SET,OSD," + val + "," + SelectedDevice.Serial + ",EOM");
                    SelectedDevice.Settings.Decode.IsOsdOn = isEnabled;
                }
            }
        }

        public void SendAutoMode(bool isEnabled)
        {
            if (SelectedDevice == null || IsUpdatingDevice || SelectedDevice.Settings == null)
                return;

            int val = isEnabled ? 1 : 0;
            // Unlike the pro-mode and OSD senders, any device type with encode settings qualifies,
            // not only encoders.
            if (CheckForEncode(SelectedDevice))
            {
                if (SelectedDevice.Settings.Encode.IsAutoModeOn != null) {
                    SendControlMessage(SelectedDevice, "AICS,SET,AUT," + val + "," + SelectedDevice.Serial + ",EOM");
                    SelectedDevice.Settings.Encode.IsAutoModeOn = isEnabled;
                }
            }
        }

        public void SendAvr(bool isEnabled)
        {
            if (SelectedDevice == null || IsUpdatingDevice || SelectedDevice.Settings == null)
                return;

            int val = isEnabled ? 1 : 0;
            if (SelectedDevice is Decoder && SelectedDevice.Settings.Decode != null) {
                if (SelectedDevice.Settings.Decode.Live != null)
                {
                    // The AVRL toggle is mirrored in the decode Live flag.
                    SendControlMessage(SelectedDevice, "AICS,SET,AVRL," + val + "," + SelectedDevice.Serial + ",EOM");
                    SelectedDevice.Settings.Decode.Live = isEnabled;
                }
            }
        }

        public void SendQualityEnhancement(bool isEnabled)
        {
            if (SelectedDevice == null || IsUpdatingDevice || SelectedDevice.Settings == null)
                return;

            int val = isEnabled ? 1 : 0;

            if (SelectedDevice is Encoder && SelectedDevice.Settings.Encode != null)
            {
                if (SelectedDevice.Settings.Encode.FixedBitrate != null)
                {
                    SendControlMessage(SelectedDevice, "AICS,SET,VQE," + (val) + "," + SelectedDevice.Serial + ",EOM");
                    // The quality enhancement toggle is cached as 1 or 0 in FixedBitrate, and only
                    // when FixedBitrate already has a value.
                    SelectedDevice.Settings.Encode.FixedBitrate =  isEnabled ? 1 : 0;
                }
            }
        }

        public void ToggleUdpVideoOut(bool isEnabled)
        {
            // Sends no device message: it acts only when the selected device's serial equals
            // DataManager's serial, and then changes the current user's configuration.
            if (SelectedDevice == null || SelectedDevice.Serial != FenraNorLib.DataManager.Instance.Serial)
                return;
            UserConfig userConfig = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey);
            if (userConfig != null)
            {
                userConfig.IsUdpVideoPassOn = isEnabled;
            }
            else
            {
                System.Console.WriteLine("User not found in the list");
            }
            // The configuration is saved even when no user was found, in which case nothing was
            // changed before saving.
            ServerConfigLoader loader = new ServerConfigLoader();
            loader.Save();
        }

        public void SendBitrate(int bitrate)
        {
            if (SelectedDevice == null)
                return;
            SendControlMessage(SelectedDevice, "AICS,SET,VCBR," + bitrate + "," + SelectedDevice.Serial + ",EOM");
            // Desktop and decoder store the bitrate in decode settings and return; a headset
            // stores it on its own Bitrate property, and other types store nothing.
            if (SelectedDevice is DDesktop || SelectedDevice is Decoder)
            {
                if (SelectedDevice.Settings.Decode != null)
                {
                    SelectedDevice.Settings.Decode.Bitrate = bitrate;
                    return;
                }
            }
            if (SelectedDevice is Headset)
            {
                (SelectedDevice as FenraNorLib.Headset).Bitrate = bitrate;
            }
        }

        public void SendInputMode(int mode)
        {
            if (SelectedDevice == null)
                return;
            SendControlMessage(SelectedDevice, "AICS,SET,VMODE," + mode + "," + SelectedDevice.Serial + ",EOM");
            // Desktop and decoder cache the input mode only when decode settings exist.
            if (SelectedDevice is DDesktop || SelectedDevice is Decoder)
            {
                if (SelectedDevice.Settings.Decode != null)
                {
                    SelectedDevice.Settings.Decode.InMode = mode;
                }
            }
        }
        public void SendOutputMode(int index, int mode, String indices)
        {
            if (SelectedDevice == null || SelectedDevice.Settings == null || SelectedDevice.Settings.Decode == null)
                return;
            SendControlMessage(SelectedDevice, "AICS,SET,VQM," + index + "," + mode + "," + SelectedDevice.Serial + ",EOM");
            // A decoder caches the parsed indices string rather than mode; the parse runs after
            // the message is sent, so a non-numeric indices throws FormatException with the
            // message already out.
            if (SelectedDevice is Decoder)
            {
                SelectedDevice.Settings.Decode.OutMode = Int32.Parse(indices);
            }
            else
            {
                SelectedDevice.Settings.Decode.OutMode = mode;
            }
        }

        public void SendAudioQuality(int quality)
        {
            if (SelectedDevice == null)
                return;
            if (SelectedDevice.Settings == null || SelectedDevice.Settings.Audio == null)
                return;
            SendControlMessage(SelectedDevice, "AICS,SET,AQUAL," + quality + "," + SelectedDevice.Serial + ",EOM");
            // The quality is stored only when the cached value is non-null.
            if (SelectedDevice.Settings.Audio.Quality != null)
            {
                SelectedDevice.Settings.Audio.Quality = quality;
            }
        }
        public void SendDataLatency(int value)
        {
            if (SelectedDevice == null || SelectedDevice.Settings == null || SelectedDevice.Settings.Data == null)
                return;
            // With JSON settings present the whole JSON document is sent instead of a control
            // string, so the skip increment that SendControlMessage would do is made explicitly
            // below.
            if (SelectedDevice.Settings.Data?.Json != null)
            {
                // A JSON literal null returns before anything is sent or cached; malformed text
                // throws JsonException.
                JsonElement? json = JsonSerializer.Deserialize<JsonElement?>(SelectedDevice.Settings.Data.Json);
                if (json == null)
                    return;
                JsonObject jobj = JsonObject.Create((JsonElement)json);
                // iLat is replaced only when both set and set.iLat exist; otherwise the unchanged
                // document is still stored and sent. Example: {"set":{"iLat":3}} with value 5
                // becomes {"set":{"iLat":5}}.
                if (jobj["set"] != null && jobj["set"]["iLat"] != null)
                {
                    jobj["set"]["iLat"] = value;
                }
                SelectedDevice.Settings.Data.Json = jobj.ToJsonString();
                CSEngine.Instance.SendJsonSettingString(jobj, SelectedDevice.Serial);
                SelectedDevice.SettingsApplier.IncrementSkip();
            }
            else
            {
                // Without JSON the latency goes out as VCNL, the same command SendLatency uses.
                SendControlMessage(SelectedDevice, "AICS,SET,VCNL," + value + "," + SelectedDevice.Serial + ",EOM");
            }
            if (SelectedDevice.Settings != null && SelectedDevice.Settings.Data !=null)
            {
                // Data.Latency is updated on both paths.
                SelectedDevice.Settings.Data.Latency = value;
            }
        }

        public void SendDataFec(int value)
        {
            if (SelectedDevice == null || SelectedDevice.Settings == null || SelectedDevice.Settings.Data == null)
                return;
            if (SelectedDevice.Settings.Data?.Json != null)
            {
                JsonElement? json = JsonSerializer.Deserialize<JsonElement?>(SelectedDevice.Settings.Data.Json);
                if (json == null)
                    return;
                JsonObject jobj = JsonObject.Create((JsonElement)json);
                // Same steps as SendDataLatency but for iFec; the fallback command is VCFL and the
                // cached field is FecLevel.
                if (jobj["set"] != null && jobj["set"]["iFec"] != null)
                {
                    jobj["set"]["iFec"] = value;
                }
                SelectedDevice.Settings.Data.Json =  jobj.ToJsonString();
                CSEngine.Instance.SendJsonSettingString(jobj, SelectedDevice.Serial);
                SelectedDevice.SettingsApplier.IncrementSkip();
            }
            else
            {
                SendControlMessage(SelectedDevice, "AICS,SET,VCFL," + value + "," + SelectedDevice.Serial + ",EOM");
            }
            if (SelectedDevice.Settings !=null && SelectedDevice.Settings.Data != null)
            {
                SelectedDevice.Settings.Data.FecLevel = value;
            }
        }

        /// <summary>
        /// A valid IPv4 address is sent with a port and an empty baud field; anything else is
        /// treated as a serial device and sent with a baud and an empty port field. A port or baud
        /// that is not a number sends nothing and stores nothing.
        /// </summary>
        public bool SendDataEndpoint(string address, string port, string baud)
        {
            // ValidateIPv4 runs here and again below on the same address, so both checks choose
            // the same branch and number holds the matching field.
            if (SelectedDevice == null ||SelectedDevice.Settings == null || SelectedDevice.Settings.Data == null
                || !int.TryParse(UserSettingsValidator.ValidateIPv4(address) ? port : baud, out int number))
                return false;
            DataCapability data = SelectedDevice.Settings.Data;
            // The skip count is raised once, before the cached fields change and before the direct
            // CSEngine send.
            SelectedDevice.SettingsApplier.IncrementSkip();
            data.Endpoint = address;
            // Any previous Status text is overwritten whenever a new endpoint is accepted.
            data.Status = "";
            if (UserSettingsValidator.ValidateIPv4(data.Endpoint))
            {
                // Only EndpointPort is updated here and SerialPortBaud keeps its previous value;
                // the serial branch does the reverse.
                data.EndpointPort = number;
                CSEngine.Instance.SendControlMessage("AICS,SET,DAT," + data.Endpoint + ",," + data.EndpointPort + "," + SelectedDevice.Serial + ",EOM");
                return true;
            } else
            {
                data.SerialPortBaud = number;
                CSEngine.Instance.SendControlMessage("AICS,SET,DAT," + data.Endpoint + "," + data.SerialPortBaud + ",," + SelectedDevice.Serial + ",EOM");
                return true;
            }
        }

        public bool SendUdpOutput(int index, string value)
        {

            // The is test also admits types derived from Decoder, unlike the exact type tests used
            // for Encoder.
            if (SelectedDevice == null || !(SelectedDevice is Decoder))
            {
                return false;
            }
            // The cached entry keeps the value as given while the message carries it with each ':'
            // turned into ';', so "host:5000" is sent as "host;5000"; index must be valid for
            // UdpDataOutputs.
            SelectedDevice.Settings.Decode.UdpDataOutputs[index] = value;
            SendControlMessage(SelectedDevice, "AICS,SET,UDPO," + index + "," + (value.Replace(':', ';')) + "," + SelectedDevice.Serial + ",EOM");

            return true;
        }

        public bool SendRtpOutput(int index, string value)
        {
            if (SelectedDevice == null || !(SelectedDevice is Decoder))
            {
                return false;
            }
            // Same steps as SendUdpOutput but for RtpVideoOutputs and the RTPO command.
            SelectedDevice.Settings.Decode.RtpVideoOutputs[index] = value;
            SendControlMessage(SelectedDevice, "AICS,SET,RTPO," + index + "," + (value.Replace(':', ';')) + "," + SelectedDevice.Serial + ",EOM");

            return true;
        }

        public void SendAudioPassthrough(bool isEnabled)
        {
            if (SelectedDevice == null || IsUpdatingDevice || SelectedDevice.Settings == null) { return; }
            if (SelectedDevice.Settings.Audio == null) { return; }
            int val = isEnabled ? 1 : 0;
            SendControlMessage(SelectedDevice, "AICS,SET,APASS," + val + "," + SelectedDevice.Serial + ",EOM");
            SelectedDevice.Settings.Audio.IsPassthrough = isEnabled;
        }

        public void SendCameraTorch(bool isEnabled)
        {
            if (SelectedDevice == null || IsUpdatingDevice || SelectedDevice.Settings == null) { return; }
            
            int val = isEnabled ? 1 : 0;
            Headset headset = SelectedDevice as Headset;
            if (headset != null)
            {
                // Only headsets are sent the torch command; for other devices nothing is sent or
                // stored.
                SendControlMessage(SelectedDevice, "AICS,SET,VLIG," + val + "," + SelectedDevice.Serial + ",EOM");
                headset.IsTorchOn = isEnabled;
            }
        }

        public void SendCameraZoom(int zoom)
        {
            if (SelectedDevice == null)
                return;
            // The device receives the zoom one lower than the cache stores: zoom 3 sends 2 and
            // caches 3 on a headset; other device types are sent the command but cache nothing.
            int zoomVal = zoom - 1;
            SendControlMessage(SelectedDevice, "AICS,SET,VCZL," + zoomVal + "," + SelectedDevice.Serial + ",EOM");
            if (SelectedDevice is Headset)
            {
                (SelectedDevice as FenraNorLib.Headset).ZoomLevel = zoom;
            }

        }

        public void SendAudioDeviceRefresh()
        {
            if (SelectedDevice == null)
                return;
            // Calls CSEngine directly, so unlike SendControlMessage it does not raise the skip
            // count, and nothing is cached.
            CSEngine.Instance.SendControlMessage("AICS,SET,ARB," + SelectedDevice.Serial + ",EOM");
        }

        public void SendMonitorVolume(int volume)
        {
            if (!IsAudioCapabilityPresent())
                return;

            SendControlMessage(SelectedDevice, "AICS,SET,AMON," + volume + "," + SelectedDevice.Serial + ",EOM");
            // Each volume is cached only when the current cached value is non-null.
            if (SelectedDevice.Settings.Audio.MonVol != null)
            {
                SelectedDevice.Settings.Audio.MonVol = volume;
            }
        }

        public void SendSpeakerVolume(int volume)
        {
            if (!IsAudioCapabilityPresent())
                return;

            SendControlMessage(SelectedDevice, "AICS,SET,AVOL," + volume + "," + SelectedDevice.Serial + ",EOM");
            if (SelectedDevice.Settings.Audio.PlayVol != null)
            {
                SelectedDevice.Settings.Audio.PlayVol = volume;
            }
        }

        public void SendMicrophoneVolume(int volume)
        {
            if (!IsAudioCapabilityPresent())
                return;

            SendControlMessage(SelectedDevice, "AICS,SET,ACAP," + volume + "," + SelectedDevice.Serial + ",EOM");
            if (SelectedDevice.Settings.Audio.CapVol != null)
            {
                SelectedDevice.Settings.Audio.CapVol = volume;
            }
        }

        private bool IsAudioCapabilityPresent()
        {
            // Shared guard for the audio senders: true only when the device, its settings and its
            // audio settings all exist.
            if (SelectedDevice == null || SelectedDevice.Settings == null || SelectedDevice.Settings.Audio == null)
                return false;
            return true;
        }

        public bool SendSpeakerIndex(int index)
        {
            if (!IsAudioCapabilityPresent())
                return false;

            if (IsManualAudioDeviceChange)
                return false;

            // The message is sent before DevList is checked, so a missing list returns false after
            // sending.
            SendControlMessage(SelectedDevice, "AICS,SET,SSIN," + index + "," + SelectedDevice.Serial + ",EOM");
            if (SelectedDevice.Settings.Audio.DevList != null)
            {
                // Type 1 selects one speaker among direction "0" entries; a malformed list returns
                // "" and the cached list is left unchanged, yet the method still returns true.
                string updatedList = UpdateAudioDevice(SelectedDevice.Settings.Audio.DevList, 1, true, index);
                if (updatedList.Length > 0)
                {
                    SelectedDevice.Settings.Audio.DevList = updatedList;
                }
                return true;
            }
            return false;
        }

        public bool SendMicrophoneIndex(int index)
        {
            if (!IsAudioCapabilityPresent())
                return false;

            if (IsManualAudioDeviceChange)
                return false;

            SendControlMessage(SelectedDevice, "AICS,SET,MSRC," + index + "," + SelectedDevice.Serial + ",EOM");
            if (SelectedDevice.Settings.Audio.DevList != null)
            {
                // Type 2 selects one microphone among direction "1" entries.
                string updatedList = UpdateAudioDevice(SelectedDevice.Settings.Audio.DevList, 2, true, index);
                if (updatedList.Length > 0)
                {
                    SelectedDevice.Settings.Audio.DevList = updatedList;
                }
                return true;
            }
            return false;
        }

        public bool SendMonitorIndexAndValue(int index, bool isEnabled)
        {
            if (!IsAudioCapabilityPresent())
                return false;

            if (IsManualAudioDeviceChange)
                return false;

            SendControlMessage(SelectedDevice, "AICS,SET,MON," + index + "," + (isEnabled ? 1 : 0) + "," + SelectedDevice.Serial + ",EOM");
            if (SelectedDevice.Settings.Audio.DevList != null)
            {
                // Type 3 switches monitoring for one direction "0" entry on or off according to
                // isEnabled, leaving the others as they were.
                string updatedList = UpdateAudioDevice(SelectedDevice.Settings.Audio.DevList, 3, isEnabled, index);
                if (updatedList.Length > 0)
                {
                    SelectedDevice.Settings.Audio.DevList = updatedList;
                }
                return true;
            }
            return false;                        
        }

        /// <summary>
        /// Rewrites a DevList string of the form DS_entry_..._DE, where each entry is
        /// enabled!name!direction!field, and returns the new string, or "" when the first or last
        /// token is not DS or DE; each entry needs at least four '!' fields or indexing throws.
        /// </summary>
        private string UpdateAudioDevice(string deviceList, int type, bool enable, int index)
        {
            string[] items = deviceList.Split('_');
            if (items[0] == "DS" && items[items.Length - 1] == "DE")
            {
                int idx = 0;
                string newList = "DS_";
                // Type 2 works on direction "1" entries and types 1 and 3 on direction "0"; idx
                // counts only those entries, so index is a position among them, not in the whole
                // list.
                String matchType = (type == 2) ? "1" : "0";                     
                // The loop skips the DS and DE tokens and appends "_" after every entry, so
                // "DS_DE" comes back unchanged.
                for (int i = 1; i < items.Length - 1; i++, newList = newList + "_")
                {
                    string[] fields = items[i].Split('!');
                    string enabled = fields[0];
                    string name = fields[1];
                    string direction = fields[2];
                    string field = fields[3];

                    // Special Case: Only possibly used in Microphone monitor/mixer
                    if (direction == matchType && type == 2)
                    {
                        if (index == idx)
                        {
                            // The chosen microphone gets state 2 and every other direction "1"
                            // entry is reset to 0.
                            newList += "2!" + name + "!" + matchType + "!" + field;
                        } else
                        {
                            newList += "0!" + name + "!" + matchType + "!" + field;
                        }
                        idx += 1;
                    }
                    // Normal Case: Alters the list
                    else if (direction == matchType && (type == 1 || type == 3))
                    {
                        if (type == 1)
                        {
                            if (index == idx)
                            {
                                // Example, type 1 and index 1 on DS_0!A!0!x_1!B!1!y_3!C!0!z_DE: A
                                // is idx 0 and becomes 0!A!0!x, B has direction 1 and is copied, C
                                // is idx 1 and becomes 1!C!0!z, giving
                                // DS_0!A!0!x_1!B!1!y_1!C!0!z_DE.
                                newList += "1!" + name + "!" + matchType + "!" + field;
                            }
                            else if (enabled != "3")
                            {
                                // Unselected speaker entries are reset to 0 unless their state is
                                // 3, which is copied unchanged.
                                newList += "0!" + name + "!" + matchType + "!" + field;
                            }
                            else  // not found, enabled, use original, index increase  
                            {
                                newList += items[i];
                            }
                        }
                        else if (type == 3)
                        {
                            if (index == idx)
                            {
                                if (enable)
                                {
                                    // Only the entry at index changes, to 3 when enabled or 0 when
                                    // not.
                                    newList += "3!" + name + "!" + matchType + "!" + field;
                                }
                                else
                                {
                                    newList += "0!" + name + "!" + matchType + "!" + field;
                                }
                            } else  // not found, use original 
                            {
                                newList += items[i];
                            }
                        }
                        idx++;
                    }
                    else
                    {
                        // Entries of the other direction are copied unchanged and do not advance
                        // idx.
                        newList += items[i];
                    }
                }
                // The closing DE follows the "_" left by the last iteration.
                newList += "DE";
                return newList;
            }
            return "";
        }
    }
}
