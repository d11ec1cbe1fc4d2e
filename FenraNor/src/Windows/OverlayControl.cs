/*
 * Moves its own content into a separate OverlayWindow and shows that window's native handle inside
 * itself through HwndHostEx, repeating this on each Loaded event. OverlayContent holds the moved
 * content, so a reload, when Content is already the host, still finds it. Dispose disposes the
 * content and the host, then closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace FenraNor.Windows
{
    class OverlayControl : ContentControl, IDisposable
    {
        private OverlayWindow _window;
        private HwndHostEx _host;

        public OverlayControl()
        {
            Loaded += OverlayControl_Loaded;
        }

        private void OverlayControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_window == null)
                _window = new OverlayWindow();

            _window.Title = Name + "Window";
            _window.Name = "Overlay";
            _window.Content = OverlayContent ?? (OverlayContent = Content);
            Content = null;

            // EnsureHandle creates the native window without showing it, so the host can wrap it
            // before Show.
            var overlayHwnd = new WindowInteropHelper(_window).EnsureHandle();

            _host?.Dispose();
            _host = new HwndHostEx(overlayHwnd);
            Content = _host;

            _window.Show();
        }

        public object OverlayContent;

        public void Hide() => _window?.Hide();

        public void Dispose()
        {
            (OverlayContent as IDisposable)?.Dispose();

            _host?.Dispose();
            _host = null;

            _window?.Close();
            _window = null;
        }
    }
}
