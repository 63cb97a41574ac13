/*
 * Builds an integer editor in code: a text box docked beside two stacked repeat buttons. Value is
 * coerced into the range whenever it is set or either bound changes, and each change of Value is
 * written to the text box. Typed text is parsed only when the box loses keyboard focus.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace VAOpsWinNet
{
    /// <summary>
    /// An integer box with up and down buttons; Value is kept between Minimum and Maximum.
    /// </summary>
    public class NumericUpDown : UserControl
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(int), typeof(NumericUpDown), new PropertyMetadata(0, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(int), typeof(NumericUpDown), new PropertyMetadata(100, OnRangeChanged));

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(int), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        /// <summary>
        /// The text starts as "0" to match the default Value, because OnValueChanged runs only on a
        /// change.
        /// </summary>
        private readonly TextBox _text = new TextBox { MinWidth = 40, Text = "0", VerticalContentAlignment = VerticalAlignment.Center };

        public NumericUpDown()
        {
            var up = new RepeatButton { Content = "\u25B2", FontSize = 7, Padding = new Thickness(3, 0, 3, 0) };
            var down = new RepeatButton { Content = "\u25BC", FontSize = 7, Padding = new Thickness(3, 0, 3, 0) };
            // Holding a button keeps stepping by one; at a bound, coercion keeps Value where it
            // is.
            up.Click += (s, e) => Value++;
            down.Click += (s, e) => Value--;
            _text.LostKeyboardFocus += (s, e) => CommitText();

            var buttons = new UniformGrid { Rows = 2, Columns = 1 };
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Right);
            panel.Children.Add(buttons);
            panel.Children.Add(_text);
            Content = panel;
        }

        public int Minimum
        {
            get { return (int)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public int Maximum
        {
            get { return (int)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        // typed text becomes the value; text that is no number shows the value again
        private void CommitText()
        {
            // Parsing uses the current culture, as the display does. Text such as "12.5" or an
            // empty box fails to parse, and the box shows the value again.
            if (int.TryParse(_text.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int typed))
                Value = typed;
            // This also runs after a successful parse. Typing 500 when Maximum is 100 and Value is
            // already 100 coerces to an unchanged value, so OnValueChanged does not fire and the
            // box would otherwise keep showing "500".
            _text.Text = Value.ToString(CultureInfo.CurrentCulture);
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // This re-coerces the stored base value, so a value clamped by an earlier range comes
            // back once the range allows it. With Maximum 10, setting 50 shows 10; raising Maximum
            // to 100 then restores 50.
            d.CoerceValue(ValueProperty);
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var nud = (NumericUpDown)d;
            int value = (int)baseValue;
            // Maximum is applied before Minimum, so when Minimum exceeds Maximum the result is
            // Minimum. With Minimum 20 and Maximum 10, a value of 15 becomes 10 and then 20.
            if (value > nud.Maximum)
                value = nud.Maximum;
            if (value < nud.Minimum)
                value = nud.Minimum;
            return value;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var nud = (NumericUpDown)d;
            nud._text.Text = ((int)e.NewValue).ToString(CultureInfo.CurrentCulture);
        }
    }
}
