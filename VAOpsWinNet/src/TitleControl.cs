/*
 * Shows the title of the enclosing PageControl and a "?" button that opens a help popup. Both the
 * title and the help are found at run time by walking up from this control to that page. The popup
 * is handed to OptionsControl, which opens and closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace VAOpsWinNet
{
    /// <summary>
    /// Title of the page it sits on, with a help button: clicking or focusing it (or hovering it,
    /// when help on hover is on) opens the dialog's help popup with a link to the page's help.
    /// </summary>
    public class TitleControl : UserControl
    {
        private readonly TextBlock _title = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold };
        private readonly Button _helpButton = new Button { Content = "?", Width = 22, Margin = new Thickness(8, 0, 0, 0) };

        public TitleControl()
        {
            var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(_helpButton, Dock.Right);
            panel.Children.Add(_helpButton);
            panel.Children.Add(_title);
            Content = panel;

            // The title is set on Loaded because the ancestor page is only reachable once the
            // control is in the tree. Without a PageControl ancestor, GetForType receives a null
            // type.
            Loaded += (s, e) => _title.Text = PageNames.GetForType(Utils.FindAncestor<PageControl>(this)?.GetType());
            _helpButton.Click += (s, e) => ShowHelp();
            _helpButton.GotKeyboardFocus += (s, e) => ShowHelp();
            _helpButton.MouseEnter += (s, e) =>
            {
                if (MousePage.IsHoverTooltipSupported)
                    ShowHelp();
            };
        }

        private void ShowHelp()
        {
            // Click, focus and hover can all arrive for one press. While options.IsPopupValid
            // reports true for this button, no new popup is built.
            if (!OptionsControl.TryGet(out var options) || options.IsPopupValid(_helpButton))
                return;

            var page = Utils.FindAncestor<PageControl>(this);
            // Pages without a PageContext or without a help folder get no popup.
            if (page == null || !PageContext.TryGetForType(page.GetType(), out var context) || context.HtmlHelpDir == null)
                return;

            var link = new Hyperlink(new Run("Help on the " + context.PageName + " page (F1)"))
            {
                NavigateUri = OptionsHelp.GetHelpUri(context.HtmlHelpDir),
            };
            // The popup is closed before the shell opens the link. Marking the event handled keeps
            // WPF from navigating by itself.
            link.RequestNavigate += (s, e) =>
            {
                options.ClosePopup();
                Utils.NavigateUri(e.Uri);
                e.Handled = true;
            };

            // StaysOpen keeps the popup open on outside clicks, so closing it is left to
            // OptionsControl.ClosePopup.
            var popup = new Popup
            {
                PlacementTarget = _helpButton,
                Placement = PlacementMode.Bottom,
                StaysOpen = true,
                Child = new Border
                {
                    Background = SystemColors.InfoBrush,
                    BorderBrush = SystemColors.WindowFrameBrush,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(6),
                    Child = new TextBlock(link),
                },
            };
            options.OpenPopup(popup, _helpButton);
        }
    }
}
