using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.Win32;

namespace VAOpsWinNet
{
    public static class Utils
    {
        /// <summary>
        /// Registry key (under HKEY_CURRENT_USER) of the dialog's own settings.
        /// </summary>
        public const string VAOpsRegKey = @"Software\VAOpsWinNet";

        private static readonly Lazy<int> _ideVersion = new Lazy<int>(() =>
        {
            using (var process = Process.GetCurrentProcess())
                return process.MainModule.FileVersionInfo.FileMajorPart;
        });

        /// <summary>
        /// Major version of the hosting IDE, read from its executable.
        /// </summary>
        public static int IdeVersion => _ideVersion.Value;

        /// <summary>
        /// Set while automated tests drive the IDE; the last active page is then not stored.
        /// </summary>
        public static bool IsASTActive { get; set; }

        public static bool TryGetRegistryValue<T>(string key, string name, out T value)
        {
            using (var regKey = Registry.CurrentUser.OpenSubKey(key))
            {
                value = default;
                return regKey?.GetValue(name) is object raw && TryConvert(raw, out value);
            }
        }

        public static void SetRegistryValue<T>(string key, string name, T value)
        {
            using (var regKey = Registry.CurrentUser.CreateSubKey(key))
            {
                // a uint keeps its bits as a DWORD rather than being stored as a string
                if (value is uint u)
                    regKey.SetValue(name, unchecked((int)u), RegistryValueKind.DWord);
                else
                    regKey.SetValue(name, value);
            }
        }

        /// <summary>
        /// Converts a registry or native option value to T; DWORDs read as int keep their bits as uint.
        /// </summary>
        public static bool TryConvert<T>(object raw, out T value)
        {
            if (raw is T t)
            {
                value = t;
                return true;
            }

            try
            {
                if (typeof(T) == typeof(uint) && raw is int i)
                    raw = unchecked((uint)i);
                value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                value = default;
                return false;
            }
        }

        /// <summary>
        /// Gets an export of the host's MEF container, or null when the host has none.
        /// </summary>
        public static T ImportService<T>() where T : class
        {
            var componentModel = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SComponentModel)) as IComponentModel;
            return componentModel?.GetExtensions<T>().FirstOrDefault();
        }

        /// <summary>
        /// The element itself or its nearest visual (or logical, for content elements) ancestor of type T.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            while (element != null && !(element is T))
                element = (element is Visual) ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            return element as T;
        }

        public static object FindFirstFocusableElement(DependencyObject root)
        {
            object found = null;
            ForeachChildOfType<UIElement>(root, e =>
            {
                if (e.Focusable && e.IsEnabled && e.IsVisible)
                    found = e;
                return found == null;
            });
            return found;
        }

        /// <summary>
        /// Calls action for every visual descendant of type T, depth first; stops when it returns false.
        /// </summary>
        public static bool ForeachChildOfType<T>(DependencyObject parent, Func<T, bool> action) where T : DependencyObject
        {
            if (!(parent is Visual))
                return true;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t && !action(t))
                    return false;
                if (!ForeachChildOfType(child, action))
                    return false;
            }
            return true;
        }

        public static bool IsMouseOverElement(FrameworkElement element)
        {
            return element != null && element.IsVisible &&
                new Rect(element.RenderSize).Contains(Mouse.GetPosition(element));
        }

        public static bool IsMouseOverPopup(Popup popup)
        {
            return popup != null && popup.IsOpen && IsMouseOverElement(popup.Child as FrameworkElement);
        }

        public static void NavigateUri(Uri uri)
        {
            if (uri != null)
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
