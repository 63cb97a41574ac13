/*
 * Declares Win32 message, hit-test and window-style constants, plus the user32 entry points used
 * to read and replace a window's style and window procedure. The wrappers pick the 32-bit or
 * 64-bit entry point from the process's pointer size.
 */
using System;
using System.Runtime.InteropServices;

namespace VAOpsWinNet
{
    internal static class NativeMethods
    {
        public const int WM_DESTROY = 0x0002;
        public const int WM_ACTIVATE = 0x0006;
        public const int WM_ACTIVATEAPP = 0x001C;
        public const int WM_NCHITTEST = 0x0084;
        public const int WM_NCLBUTTONDOWN = 0x00A1;
        public const int WM_NCRBUTTONDOWN = 0x00A4;
        public const int WM_DPICHANGED = 0x02E0;

        public const int HTBOTTOMRIGHT = 17;

        public const int GWL_STYLE = -16;
        public const int GWLP_WNDPROC = -4;
        public const int WS_MAXIMIZEBOX = 0x00010000;
        public const int WS_MINIMIZEBOX = 0x00020000;

        /// <summary>
        /// Matches the native window procedure signature. A delegate installed with GWLP_WNDPROC
        /// must stay referenced while the window uses it, or the garbage collector may free its
        /// native thunk.
        /// </summary>
        public delegate IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Forwards a message to a window procedure given by pointer, such as the one that was
        /// replaced.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr CallWindowProc(IntPtr prevWndProc, IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong32(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong32(IntPtr hwnd, int index, int value);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hwnd, int index, IntPtr value);

        // the Ptr entry points exist only in 64-bit user32
        public static IntPtr GetWindowLongPtr(IntPtr hwnd, int index)
        {
            return IntPtr.Size == 8 ? GetWindowLongPtr64(hwnd, index) : (IntPtr)GetWindowLong32(hwnd, index);
        }

        public static IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value)
        {
            // On 32-bit, ToInt32 cannot lose bits because a pointer is four bytes there; on 64-bit
            // the full value is passed.
            return IntPtr.Size == 8 ? SetWindowLongPtr64(hwnd, index, value) : (IntPtr)SetWindowLong32(hwnd, index, value.ToInt32());
        }
    }
}
