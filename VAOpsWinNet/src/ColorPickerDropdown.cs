/*
 * Fills a combo box with one swatch for each public static property of the WPF Colors class, and
 * keeps SelectedColor and the selected item in step in both directions. Picking an item writes its
 * Tag colour to SelectedColor. Setting SelectedColor selects the matching swatch, and adds a
 * swatch when none matches.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VAOpsWinNet
{
    /// <summary>
    /// A drop-down of color swatches (the named web colors); SelectedColor is the chosen color.
    /// </summary>
    public class ColorPickerDropdown : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(Color), typeof(ColorPickerDropdown),
            new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        public ColorPickerDropdown()
        {
            MinWidth = 60;
            foreach (var property in typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static))
                AddSwatch((Color)property.GetValue(null, null), property.Name);

            SelectionChanged += (s, e) =>
            {
                if (SelectedItem is ComboBoxItem item)
                    SelectedColor = (Color)item.Tag;
            };
            // The property-changed callback does not run for the default value, so the default
            // Black is selected here explicitly; Black is a named colour, so no swatch is added.
            SelectSwatch(SelectedColor);
        }

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        private ComboBoxItem AddSwatch(Color color, string name)
        {
            var item = new ComboBoxItem
            {
                Tag = color,
                ToolTip = name,
                Content = new Border { Width = 40, Height = 14, Background = new SolidColorBrush(color), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) },
            };
            Items.Add(item);
            return item;
        }

        // a color that is not in the list gets its own swatch
        private void SelectSwatch(Color color)
        {
            foreach (ComboBoxItem item in Items)
            {
                if ((Color)item.Tag == color)
                {
                    SelectedItem = item;
                    return;
                }
            }
            // The added swatch stays in the list, so a later selection of the same colour finds it
            // instead of adding another.
            SelectedItem = AddSwatch(color, color.ToString());
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ColorPickerDropdown)d;
            // The search is skipped when the selected item already holds the new colour, which is
            // the case when the change came from the SelectionChanged handler.
            if (!(picker.SelectedItem is ComboBoxItem item) || (Color)item.Tag != (Color)e.NewValue)
                picker.SelectSwatch((Color)e.NewValue);
        }
    }
}
