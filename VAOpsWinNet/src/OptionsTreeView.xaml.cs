/*
 * Builds the pages tree from PageContext's instances, selects the starting page once the control
 * is loaded, and filters the tree by text. Items are created once in the constructor. ApplyFilter
 * changes only each item's Visibility, so the set of items stays fixed until Cleanup empties it.
 * Each item checks its Children before itself, so a parent stays visible whenever any child
 * matches.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VAOpsWinNet
{
    /// <summary>
    /// The tree of options pages: one item for each loaded page of the current page order.
    /// </summary>
    public partial class OptionsTreeView : UserControl
    {
        private readonly ObservableCollection<PageTreeItemModel> _items = new ObservableCollection<PageTreeItemModel>();

        public OptionsTreeView()
        {
            InitializeComponent();

            // pages outside the current order (e.g. Project-Wide on old IDEs) are left out
            foreach (var name in PageContext.Instances
                .Where(pc => pc.PageContent != null && PageNames.FromPageIndex(PageNames.ToPageIndex(pc.PageName)) == pc.PageName)
                .Select(pc => pc.PageName)
                .OrderBy(PageNames.ToPageIndex))
            {
                _items.Add(new PageTreeItemModel(name));
            }
            // The tree is bound to the observable collection itself, so later changes to _items
            // show up in the tree.
            View.ItemsSource = _items;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The handler unsubscribes itself first, so it runs only on the first load even if the
            // control is loaded again.
            Loaded -= OnLoaded;
            // open the page asked for or last shown, else the first one
            if (!OptionsControl.NavigateToPage(PageContext.LastActiveOptionsPage) &&
                View.ItemContainerGenerator.ContainerFromIndex(0) is TreeViewItem first)
            {
                first.IsSelected = true;
            }
        }

        /// <summary>
        /// Shows only the pages whose name or text contains text; all pages for an empty text.
        /// </summary>
        public void ApplyFilter(string text)
        {
            foreach (var item in _items)
                item.ApplyFilter(text);
        }

        public void Cleanup()
        {
            // The handler is removed here too, in case the control was never loaded.
            Loaded -= OnLoaded;
            View.ItemsSource = null;
            _items.Clear();
        }

        public class PageTreeItemModel : INotifyPropertyChanged
        {
            private Visibility _visibility = Visibility.Visible;

            public PageTreeItemModel(string pageName)
            {
                PageName = pageName;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public string PageName { get; }

            public ObservableCollection<PageTreeItemModel> Children { get; } = new ObservableCollection<PageTreeItemModel>();

            public Visibility Visibility
            {
                get { return _visibility; }
                // Only ApplyFilter sets the value, and PropertyChanged fires only on a real
                // change.
                private set
                {
                    if (_visibility != value)
                    {
                        _visibility = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Visibility)));
                    }
                }
            }

            public bool TryGetContext(out PageContext context) => PageContext.TryGetByName(PageName, out context);

            internal bool ApplyFilter(string text)
            {
                bool childMatches = false;
                // The |= operator does not short-circuit, so every child is visited and gets its
                // Visibility updated even after one child has matched.
                foreach (var child in Children)
                    childMatches |= child.ApplyFilter(text);

                // The tests run in order: empty text, then a matching child, then the name
                // ignoring case (so "dir" matches "C/C++ Directories"), and only then the costlier
                // search through the page's content.
                bool matches = string.IsNullOrEmpty(text) || childMatches ||
                    PageName.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (TryGetContext(out var context) && Highlighting.FindMatches(context.PageContent, text).Any());
                Visibility = matches ? Visibility.Visible : Visibility.Collapsed;
                return matches;
            }
        }
    }
}
