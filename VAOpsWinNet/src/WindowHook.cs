using System;
using System.Runtime.InteropServices;

namespace VAOpsWinNet
{
    /// <summary>
    /// Subclasses a window: each message goes to the target before the window's own procedure
    /// (post_default false; handled skips the window's procedure) and after it (post_default true).
    /// </summary>
    internal sealed class WindowHook
    {
        private readonly IWindowHook _target;
        private readonly NativeMethods.WndProc _proc; // kept alive while the window calls it
        private IntPtr _hwnd;
        private IntPtr _oldProc;

        public WindowHook(IntPtr hwnd, IWindowHook target)
        {
            _target = target;
            _proc = WndProc;
            _hwnd = hwnd;
            _oldProc = NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate(_proc));
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            // the target may release the hook while it handles this message
            var oldProc = _oldProc;
            bool handled = false;
            var result = _target.WindowProc(hwnd, msg, wParam, lParam, ref handled, false);
            if (handled)
                return result;

            result = NativeMethods.CallWindowProc(oldProc, hwnd, msg, wParam, lParam);
            if (_hwnd != IntPtr.Zero)
            {
                bool postHandled = false;
                _target.WindowProc(hwnd, msg, wParam, lParam, ref postHandled, true);
            }
            return result;
        }

        /// <summary>
        /// Gives the window its own procedure back.
        /// </summary>
        public void ReleaseHandle()
        {
            if (_hwnd == IntPtr.Zero)
                return;

            NativeMethods.SetWindowLongPtr(_hwnd, NativeMethods.GWLP_WNDPROC, _oldProc);
            _hwnd = IntPtr.Zero;
        }
    }
}
