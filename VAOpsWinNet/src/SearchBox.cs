/*
 * Lays a faded "Search" hint over a TextBox in the same grid cell and hides the hint whenever the
 * box holds text.
 */
using System.Windows;
using System.Windows.Controls;

namespace VAOpsWinNet
{
    /// <summary>
    /// The search text box above the pages tree, with a hint while it is empty.
    /// </summary>
    public class SearchBox : UserControl
    {
        public SearchBox()
        {
            SearchTextBox = new TextBox { Padding = new Thickness(2) };
            var hint = new TextBlock
            {
                Text = "Search",
                Opacity = 0.6,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            SearchTextBox.TextChanged += (s, e) =>
                hint.Visibility = string.IsNullOrEmpty(SearchTextBox.Text) ? Visibility.Visible : Visibility.Collapsed;

            var grid = new Grid();
            grid.Children.Add(SearchTextBox);
            // The hint is added after the box so it draws on top. Because it ignores hit tests,
            // clicks on it reach the box underneath.
            grid.Children.Add(hint);
            Content = grid;
        }

        public TextBox SearchTextBox { get; }

        public string Text => SearchTextBox.Text;
    }
}
