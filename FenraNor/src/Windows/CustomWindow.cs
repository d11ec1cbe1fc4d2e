using System.Windows;
using System.Windows.Controls.Primitives;

namespace FenraNor.Windows
{
    /// <summary>
    /// A window whose template draws its own title bar. The template's "CloseButton" calls
    /// CloseClick, which a derived window overrides to decide what closing means; its
    /// "MinimizeButton" minimizes.
    /// </summary>
    public class CustomWindow : Window
    {
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (GetTemplateChild("CloseButton") is ButtonBase closeButton)
            {
                closeButton.Click += CloseClick;
            }
            if (GetTemplateChild("MinimizeButton") is ButtonBase minimizeButton)
            {
                minimizeButton.Click += (sender, e) => WindowState = WindowState.Minimized;
            }
        }

        protected virtual void CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Fullscreen drops the frame and the template's "TitleBar" and fills the screen. Leaving
        /// it restores the framed window and its taskbar button.
        /// </summary>
        public void ToggleFullscreen(bool isFullscreen)
        {
            if (GetTemplateChild("TitleBar") is UIElement titleBar)
            {
                titleBar.Visibility = isFullscreen ? Visibility.Collapsed : Visibility.Visible;
            }
            WindowStyle = isFullscreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
            WindowState = isFullscreen ? WindowState.Maximized : WindowState.Normal;
            ShowInTaskbar = true;
        }
    }
}
