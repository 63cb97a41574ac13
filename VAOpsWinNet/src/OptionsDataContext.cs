using System;
using System.Windows;

namespace VAOpsWinNet
{
    /// <summary>
    /// The dialog's data context: option values are read and written through the native side's
    /// TryGetValue and SetValue functions.
    /// </summary>
    public class OptionsDataContext : IOptionsDataContext
    {
        private readonly NativeFunctions _native;
        private readonly string _activePage;

        /// <param name="activePage">Page the native side asks to show; null or empty keeps the last active page.</param>
        public OptionsDataContext(NativeFunctions native, string activePage)
        {
            _native = native;
            _activePage = activePage;
        }

        public bool TryGet(string name, out object value)
        {
            value = null;
            return _native.TryGetValue != null && _native.TryGetValue(name, out value);
        }

        public bool Set(string name, object value)
        {
            if (_native.SetValue == null)
                return false;

            _native.SetValue(name, value);
            return true;
        }

        /// <summary>
        /// Replaces page with the page the native side asked for, if it asked for one.
        /// </summary>
        public void GetActivePageOverride(ref string page)
        {
            if (string.IsNullOrEmpty(_activePage))
                return;

            string name = _activePage;
            PageNames.NormalizePageName(ref name);
            page = name;
        }

        /// <summary>
        /// Binds the dialog window and its options control to this context.
        /// </summary>
        public void Attach(Window wnd, OptionsControl options)
        {
            wnd.DataContext = this;
            options.DataContext = this;
        }
    }
}
