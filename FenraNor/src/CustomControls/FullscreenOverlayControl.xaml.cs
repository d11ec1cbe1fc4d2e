using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Drawn over the video in fullscreen: the call's audio volumes, shown for three seconds after
    /// each mouse move, and a note while no video is connected.
    /// </summary>
    public partial class FullscreenOverlayControl : UserControl, IDisposable
    {
        private readonly DispatcherTimer _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        private bool _isFullscreen;

        public FullscreenOverlayControl()
        {
            InitializeComponent();
            _hideTimer.Tick += HideTimer_Tick;
        }

        public void Overlay_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves outside fullscreen are ignored, so the panel stays collapsed there.
            if (!_isFullscreen)
                return;

            ControlsPanel.Visibility = Visibility.Visible;
            // Stop then Start restarts the three-second countdown, so the panel hides three
            // seconds after the last move, not the first.
            _hideTimer.Stop();
            _hideTimer.Start();
        }

        private void HideTimer_Tick(object sender, EventArgs e)
        {
            // Stopped so the timer fires once per showing; the next mouse move starts it again.
            _hideTimer.Stop();
            ControlsPanel.Visibility = Visibility.Collapsed;
        }

        public void SetFullscreen(bool isFullscreen)
        {
            _isFullscreen = isFullscreen;
            // The panel is hidden and the timer stopped on every switch, so it never stays up
            // after leaving fullscreen and starts hidden on entering it.
            _hideTimer.Stop();
            ControlsPanel.Visibility = Visibility.Collapsed;
        }

        public void SetAudioConnected(bool isConnected)
        {
            AudioPanel.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetVideoConnected(bool isConnected)
        {
            NoVideoTextBlock.Visibility = isConnected ? Visibility.Collapsed : Visibility.Visible;
        }

        public void SetHeadsetConnected(bool isConnected)
        {
            HeadsetTextBlock.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Values set from code only update the label; a value the user drags is also sent to the
        /// engine.
        /// </summary>
        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider slider = (Slider)sender;
            // The cast truncates toward zero, so a dragged value of 49.9 shows and sends 49.
            int volume = (int)e.NewValue;
            if (slider == AudioInputVolumeSlider)
            {
                AudioInputVolumeLabel.Content = volume;
                if (slider.IsMouseCaptureWithin)
                    new CSAudio().MicrophoneVolume = volume;
            }
            else
            {
                PrimaryOutputVolumeLabel.Content = volume;
                if (slider.IsMouseCaptureWithin)
                    new CSAudio().SpeakerVolume = volume;
            }
        }

        public void Dispose()
        {
            _hideTimer.Stop();
            _hideTimer.Tick -= HideTimer_Tick;
        }
    }
}
