using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace FenraNor.Windows
{
    /// <summary>
    /// Hosts a window that already has a native handle, such as OverlayControl's OverlayWindow, as
    /// a child of the WPF window. The hosted window is not destroyed here; its owner closes it.
    /// </summary>
    public class HwndHostEx : HwndHost
    {
        private const int GWL_STYLE = -16;
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        private readonly IntPtr _hwnd;

        public HwndHostEx(IntPtr hwnd)
        {
            _hwnd = hwnd;
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            SetWindowLong(_hwnd, GWL_STYLE, WS_CHILD | WS_VISIBLE);
            SetParent(_hwnd, hwndParent.Handle);
            return new HandleRef(this, _hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            SetParent(_hwnd, IntPtr.Zero);
        }
    }
}
