using System.Windows;
using System.Windows.Media;

namespace VAOpsWinNet
{
    public static class ColorUtils
    {
        /// <summary>
        /// True when the host's window background brush is dark; false when the host has none.
        /// </summary>
        public static bool IsDarkWindowTheme
        {
            get
            {
                if (Application.Current?.TryFindResource("VsBrush.Window") is SolidColorBrush brush)
                    return GetLuminance(brush.Color) < 0.5;
                return false;
            }
        }

        private static double GetLuminance(Color c)
        {
            return (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
        }
    }
}
