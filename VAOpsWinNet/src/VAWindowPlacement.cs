/*
 * Stores a window's restore bounds and maximized flag as one invariant-culture string,
 * "Left,Top,Width,Height,State", for example "100,50,800,600,Maximized", under the name in
 * Utils.VAOpsRegKey, and reads it back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace VAOpsWinNet
{
    /// <summary>
    /// Keeps a window's position, size and maximized state in the registry under a name.
    /// </summary>
    public class VAWindowPlacement
    {
        private readonly string _name;

        public VAWindowPlacement(string name)
        {
            _name = name;
        }

        /// <summary>
        /// False when nothing valid was saved under the name.
        /// </summary>
        public bool LoadPlacement(Window wnd)
        {
            if (!Utils.TryGetRegistryValue(Utils.VAOpsRegKey, _name, out string saved))
                return false;

            var parts = saved.Split(',');
            var values = new double[4];
            // Anything other than five parts with four numeric values leaves the window untouched.
            if (parts.Length != 5 ||
                !Enumerable.Range(0, 4).All(i => double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])))
                return false;

            // Manual placement is needed, or the startup location would override Left and Top.
            wnd.WindowStartupLocation = WindowStartupLocation.Manual;
            wnd.Left = values[0];
            wnd.Top = values[1];
            wnd.Width = values[2];
            wnd.Height = values[3];
            if (parts[4] == nameof(WindowState.Maximized))
                wnd.WindowState = WindowState.Maximized;
            return true;
        }

        public void SavePlacement(Window wnd)
        {
            // RestoreBounds gives the normal-state bounds even while the window is maximized.
            // Empty bounds skip the save.
            var bounds = wnd.RestoreBounds;
            if (bounds.IsEmpty)
                return;

            // A minimized window is saved as Normal, so it never reopens minimized.
            var state = wnd.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
            Utils.SetRegistryValue(Utils.VAOpsRegKey, _name, string.Format(CultureInfo.InvariantCulture,
                "{0},{1},{2},{3},{4}", bounds.Left, bounds.Top, bounds.Width, bounds.Height, state));
        }
    }
}
