using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace VAOpsWinNet
{
    /// <summary>
    /// Marks a class as the GUI or the constants of an options page; PageContext collects them by
    /// page name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class PageClassAttribute : Attribute
    {
        public PageClassAttribute(string pageName, PageClassKind relationKind)
        {
            PageName = pageName;
            RelationKind = relationKind;
        }

        public string PageName { get; }
        public PageClassKind RelationKind { get; }

        public static PageClassAttribute GetFromType(Type type)
        {
            return type == null ? null : (PageClassAttribute)GetCustomAttribute(type, typeof(PageClassAttribute), false);
        }
    }

    /// <summary>
    /// The object model of a page, made by PageControl.CreateObjectModel when the page is set up.
    /// </summary>
    public class PageObjectModel
    {
        public PageObjectModel(PageControl page)
        {
            Page = page;
        }

        public PageControl Page { get; }
    }

    /// <summary>
    /// Base of every options page: reads and writes option values through the dialog's
    /// OptionsDataContext and follows the dialog's life (setup, activation, close, cleanup).
    /// </summary>
    public class PageControl : UserControl, INotifyPropertyChanged
    {
        private OptionsDataContext _odc;
        private bool _isActive;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool EnableFocusHandling { get; set; } = true;

        public PageObjectModel ObjectModel { get; private set; }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    OnActiveChanged(value);
                }
            }
        }

        protected virtual void OnActiveChanged(bool newValue)
        {
        }

        protected virtual PageObjectModel CreateObjectModel()
        {
            return new PageObjectModel(this);
        }

        internal void PageSetupInternal(OptionsDataContext odc)
        {
            _odc = odc;
            ObjectModel = CreateObjectModel();
            PageSetup(odc);
        }

        internal virtual void PageSetup(OptionsDataContext odc)
        {
        }

        internal virtual void DialogClosed(bool result)
        {
        }

        internal void PageCleanupInternal()
        {
            PageCleanup();
            ObjectModel = null;
            _odc = null;
        }

        internal virtual void PageCleanup()
        {
        }

        /// <summary>
        /// WPF scales the page itself; pages that draw device pixels override this.
        /// </summary>
        internal virtual void PageDpiChanged(int dpiX, int dpiY)
        {
        }

        public bool TryGetProperty<T>(string name, out T value)
        {
            value = default;
            return _odc != null && _odc.TryGet(name, out object raw) && Utils.TryConvert(raw, out value);
        }

        public T GetPropertyOrDefault<T>(string name, T defaultValue)
        {
            return TryGetProperty(name, out T value) ? value : defaultValue;
        }

        public bool SetProperty<T>(string name, T value)
        {
            return _odc != null && _odc.Set(name, value);
        }

        public void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
