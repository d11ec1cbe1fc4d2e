/*
 * Exposes audio settings as properties whose getters and setters each forward a named "audio"
 * request through JsonInteropUtils, keeping no local state.
 */
using FenraNor.Windows;

namespace FenraNor {
    internal class CSAudio {

        /// <summary>
        /// Static, unlike the other properties, so it works without a CSAudio instance.
        /// </summary>
        public static bool IsRemoteControlEnabled {
            get {
                return JsonInteropUtils.GetFromRequest("audio", "get_remote_control", false);
            } set {
                JsonInteropUtils.SendRequest("audio", "set_remote_control", value);
            }
        }

        public CSAudio() {
        }

        /// <summary>
        /// Every read sends a fresh request, so two reads can differ if the value changed
        /// elsewhere.
        /// </summary>
        public float SpeakerVolume {
            get { return JsonInteropUtils.GetFromRequest("audio", "get_playback_volume", 0f); }
            set { JsonInteropUtils.SendRequest("audio", "set_playback_volume", value); }
        }

        public float MicrophoneVolume {
            get { return JsonInteropUtils.GetFromRequest("audio", "get_capture_volume", 0f); }
            set { JsonInteropUtils.SendRequest("audio", "set_capture_volume", value); }
        }

        public bool MicrophoneState {
            get { return JsonInteropUtils.GetFromRequest("audio", "get_mic_on", false); }
            set { JsonInteropUtils.SendRequest("audio", "set_mic_on", value); }
        }



    }
}
