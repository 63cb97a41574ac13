using System.Windows;

namespace VAOpsWinNet
{
    /// <summary>
    /// Attached properties of the dialog window: whether it is the host's chrome window, and the
    /// HResult the dialog returns to the native side.
    /// </summary>
    public static class DialogProperties
    {
        public static readonly DependencyProperty IsChromeProperty = DependencyProperty.RegisterAttached(
            "IsChrome", typeof(bool), typeof(DialogProperties), new PropertyMetadata(false));

        public static readonly DependencyProperty HResultProperty = DependencyProperty.RegisterAttached(
            "HResult", typeof(int), typeof(DialogProperties), new PropertyMetadata(0));

        public static bool GetIsChrome(Window wnd) => (bool)wnd.GetValue(IsChromeProperty);
        public static void SetIsChrome(Window wnd, bool value) => wnd.SetValue(IsChromeProperty, value);

        public static int GetHResult(Window wnd) => (int)wnd.GetValue(HResultProperty);
        public static void SetHResult(Window wnd, int value) => wnd.SetValue(HResultProperty, value);
    }
}
