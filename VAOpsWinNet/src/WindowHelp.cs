using System;
using System.Windows;
using System.Windows.Interop;

namespace VAOpsWinNet
{
    public static class WindowHelp
    {
        /// <summary>
        /// First logical descendant of type T (logical, so content elements such as a Hyperlink in
        /// a TextBlock are found).
        /// </summary>
        public static T GetChildOfType<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                return null;

            foreach (var child in LogicalTreeHelper.GetChildren(parent))
            {
                if (child is T t)
                    return t;
                if (child is DependencyObject d && GetChildOfType<T>(d) is T found)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Shows or removes the minimize and maximize boxes of the window's frame and system menu.
        /// </summary>
        public static void SetSysMenu(Window wnd, bool minimizeBox, bool maximizeBox)
        {
            var hwnd = new WindowInteropHelper(wnd).Handle;
            if (hwnd == IntPtr.Zero)
                return;

            int style = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_STYLE).ToInt32();
            style = minimizeBox ? style | NativeMethods.WS_MINIMIZEBOX : style & ~NativeMethods.WS_MINIMIZEBOX;
            style = maximizeBox ? style | NativeMethods.WS_MAXIMIZEBOX : style & ~NativeMethods.WS_MAXIMIZEBOX;
            NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_STYLE, (IntPtr)style);
        }
    }
}
