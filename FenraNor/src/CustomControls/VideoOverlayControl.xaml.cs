using FenraNor.CustomControls.Device.Settings;
using FenraNorLib;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Size = System.Windows.Size;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for VideoOverlayControl.xaml
    /// </summary>
    public partial class VideoOverlayControl : UserControl, IDisposable
    {
        /// <summary>
        /// Checked only after device support, so it can block opening the PTZ control but not
        /// hiding it.
        /// </summary>
        public bool CanShowPtz { get; set; } = true;

        public Action<MidaBexDevice> ChangeSelectedDeviceFunc;

        private readonly Debouncer _debouncer = new Debouncer(20);

        public VideoOverlayControl()
        {
            InitializeComponent();
        }

        ~VideoOverlayControl()
        {
            // Disposes the fullscreen overlay and drops the MouseMove subscription added by
            // EnableFullScreen.
            Dispose();
            MouseMove -= fullscreenOverlay.Overlay_MouseMove;
        }

        /// <summary>
        /// Triggered when the user selects a new PTZ location and the PTZ display in the main window
        /// needs to be redrawn.
        /// </summary>
        public void Redraw()
        {
            // The checks inside run when the debounced action executes, so they see the visibility
            // and support at that time, not at the call.
            _debouncer.DebounceUI(() =>
            {
                // Only redraw if the element is visible
                if (ptzControl.Visibility != Visibility.Visible) { return; }
                // Does the current device being viewed support PTZ?
                // If not, just hide the display
                if (!ptzControl.HasPtzSupport())
                {
                    // Reset as well as hide, so state from a PTZ-capable device does not show up
                    // again later.
                    ptzControl.Visibility = Visibility.Collapsed;
                    ptzControl.Reset();
                    return;
                }
                ptzControl.Redraw(Grid);
            });
        }

        /// <summary>
        /// Make the PTZ control not appear at all in the user interface
        /// </summary>
        public void HidePtz()
        {
            ptzControl.Visibility = Visibility.Collapsed;
            ptzControl.Reset();
        }

        public void EnableFullScreen(bool enable)
        {
            if (enable)
            {
                fullscreenOverlay.SetFullscreen(true);
                fullscreenOverlay.Visibility = Visibility.Visible;
                // Every call with true adds one more subscription, and every call with false
                // removes one, so the calls should be paired.
                MouseMove += fullscreenOverlay.Overlay_MouseMove;
                return;
            }
            MouseMove -= fullscreenOverlay.Overlay_MouseMove;
            fullscreenOverlay.SetFullscreen(false);
            fullscreenOverlay.Visibility = Visibility.Collapsed;
        }

        public void DisplayAudioGUI(bool isOn, bool isChanging, int micVolume, int speakerVolume)
        {
            fullscreenOverlay.SetAudioConnected(isOn);
            // While isChanging is true, only the connection state is updated and the slider and
            // label values are left alone.
            if (!isChanging)
            {
                fullscreenOverlay.AudioInputVolumeLabel.Content = micVolume;
                fullscreenOverlay.AudioInputVolumeSlider.Value = micVolume;
                fullscreenOverlay.PrimaryOutputVolumeLabel.Content = speakerVolume;
                fullscreenOverlay.PrimaryOutputVolumeSlider.Value = speakerVolume;
            }
        }

        public void SelectCurrentDevice()
        {
            var device = DataManager.Instance.GetThisDevice();
            // The delegate is invoked directly, so it must be assigned before this is called.
            ChangeSelectedDeviceFunc(device);
        }

        public void DisplayVideoGUI(bool isOn, bool isHeadsetPeer, bool applyInfo)
        {
            fullscreenOverlay.SetVideoConnected(isOn);
            if (isOn && applyInfo)
            {
                fullscreenOverlay.SetHeadsetConnected(isHeadsetPeer);
            }
        }

        /// <summary>
        /// This function manages the overlays visible on top of the stream.
        /// 
        /// index 0 = none, 1 = ptz
        /// </summary>
        public void SelectOverlay(int index)
        {
            if (index == 0) // None
            {
                // Only a Hidden overlay is made visible. A Collapsed one stays as it is, and
                // indexes other than 0 and 1 change nothing.
                if (Visibility == Visibility.Hidden)
                {
                    Visibility = Visibility.Visible;
                }
                ptzControl.Visibility = Visibility.Collapsed;
            }
            else if (index == 1) // PTZ
            {
                if (Visibility == Visibility.Hidden)
                {
                    Visibility = Visibility.Visible;
                }
                ptzControl.Visibility = Visibility.Visible;
            }
        }

        public void Dispose()
        {
            fullscreenOverlay.Dispose();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only allow PTZ if device supports it
            if (ptzControl.HasPtzSupport() == false)
            {
                // The event is left unhandled here, so other overlay controls still receive the
                // click.
                if (ptzControl.Visibility == Visibility.Visible)
                {
                    ptzControl.Visibility = Visibility.Collapsed;
                }
                return;
            }

            // user is not allowed to use PTZ controls
            if (CanShowPtz == false) { return; }

            //Allow for PTZ camera control.
            Point position = e.GetPosition(Grid);

            // show the PTZ overlay
            if (ptzControl.ShowPtzControl(Grid, position, CanShowPtz))
            {
                /**
                 * Mark this MouseLeftButtonDown event as handled, which prevents 
                 * all other Overlay controls from receiving it, which keeps the
                 * Overlay visible if the PTZ controls are toggled.
                 */
                e.Handled = true;
            }
        }
    }
}
