/*
 * Builds the caption row in code: three glyph buttons docked on the right, the icon on the left,
 * and the title filling the width between them. The buttons and dragging act on TargetWindow,
 * which must be set before any button is clicked; only dragging checks it for null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VaWPFTheming
{
    /// <summary>
    /// Caption bar of a chrome window: icon, title, and minimize, maximize and close buttons;
    /// dragging it moves TargetWindow.
    /// </summary>
    public class ThemedWindowCaption : UserControl
    {
        private readonly Image _icon = new Image { Width = 16, Height = 16, Margin = new Thickness(6, 0, 6, 0) };
        private readonly TextBlock _title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

        public ThemedWindowCaption()
        {
            CaptionMinButton = CreateButton("0", (s, e) => TargetWindow.WindowState = WindowState.Minimized);
            CaptionMaxButton = CreateButton("1", (s, e) => ToggleMaximized());
            var closeButton = CreateButton("r", (s, e) => TargetWindow.Close());

            var panel = new DockPanel { LastChildFill = true, Height = 30 };
            // Each right-docked child sits to the left of the one before it, so on screen the
            // order is minimize, maximize, close.
            foreach (var button in new[] { closeButton, CaptionMaxButton, CaptionMinButton })
            {
                DockPanel.SetDock(button, Dock.Right);
                panel.Children.Add(button);
            }
            DockPanel.SetDock(_icon, Dock.Left);
            panel.Children.Add(_icon);
            // Added last, the title fills the remaining width because LastChildFill is set.
            panel.Children.Add(_title);
            Content = panel;
        }

        public Window TargetWindow { get; set; }

        public Button CaptionMinButton { get; }
        public Button CaptionMaxButton { get; }

        public ImageSource WindowIcon
        {
            get { return _icon.Source; }
            set { _icon.Source = value; }
        }

        public string WindowTitle
        {
            get { return _title.Text; }
            set { _title.Text = value; }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A press already handled by a child, such as a caption button, starts no drag.
            if (TargetWindow == null || e.Handled)
                return;

            // DragMove needs the left button to be down, which holds inside this handler.
            TargetWindow.DragMove();
            e.Handled = true;
        }

        private void ToggleMaximized()
        {
            // Any state other than Maximized, including Minimized, goes to Maximized; Maximized
            // goes back to Normal.
            TargetWindow.WindowState = TargetWindow.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        // the glyphs are the Marlett font's minimize, maximize and close signs
        private static Button CreateButton(string glyph, RoutedEventHandler click)
        {
            // The buttons are not focusable, so clicking one does not take keyboard focus from the
            // window's content.
            var button = new Button
            {
                Content = glyph,
                FontFamily = new FontFamily("Marlett"),
                Width = 34,
                Focusable = false,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
            };
            button.Click += click;
            return button;
        }
    }
}
