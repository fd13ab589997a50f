// Stands in for Infragistics' XamColorPicker (assembly InfragisticsWPF4.Controls.Editors.XamColorPicker.v12.1):
// a button showing the selected colour that drops down a palette to pick another from.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Infragistics.Controls.Editors
{
    public class XamColorPicker : UserControl
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(Color), typeof(XamColorPicker),
            new FrameworkPropertyMetadata(Colors.White, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((XamColorPicker)d)._selected.Color = (Color)e.NewValue));

        /// <summary>
        /// Sixteen fixed colours, eight to a row, none of which can be changed; the Infragistics
        /// control lets its palettes be set instead.
        /// </summary>
        private static readonly Color[] Palette =
        {
            Colors.White, Colors.Silver, Colors.Gray, Colors.Black, Colors.Red, Colors.Orange, Colors.Yellow, Colors.Lime,
            Colors.Green, Colors.Cyan, Colors.DodgerBlue, Colors.Blue, Colors.Navy, Colors.Magenta, Colors.Purple, Colors.Brown
        };

        private readonly SolidColorBrush _selected = new SolidColorBrush(Colors.White);
        private readonly TextBlock _currentColorCaption = new TextBlock();
        private readonly TextBlock _currentPaletteCaption = new TextBlock();

        public event EventHandler DropDownOpened;
        public event EventHandler DropDownClosed;

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public string CurrentColorCaption
        {
            get { return _currentColorCaption.Text; }
            set { _currentColorCaption.Text = value; }
        }

        public string CurrentPaletteCaption
        {
            get { return _currentPaletteCaption.Text; }
            set { _currentPaletteCaption.Text = value; }
        }

        public XamColorPicker()
        {
            var button = new ToggleButton { Content = new Rectangle { Width = 40, Height = 14, Fill = _selected } };
            var palette = new UniformGrid { Columns = 8 };
            var popup = new Popup { PlacementTarget = button, StaysOpen = false };

            foreach (var color in Palette)
            {
                var swatch = new Button { Width = 16, Height = 16, Background = new SolidColorBrush(color) };
                swatch.Click += (s, e) =>
                {
                    SelectedColor = color;
                    popup.IsOpen = false;
                };
                palette.Children.Add(swatch);
            }

            var panel = new StackPanel { Margin = new Thickness(4) };
            panel.Children.Add(_currentColorCaption);
            panel.Children.Add(new Rectangle { Height = 14, Fill = _selected });
            panel.Children.Add(_currentPaletteCaption);
            panel.Children.Add(palette);
            popup.Child = new Border { Background = SystemColors.ControlBrush, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = panel };

            button.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(Popup.IsOpen)) { Source = popup, Mode = BindingMode.TwoWay });
            popup.Opened += (s, e) => DropDownOpened?.Invoke(this, e);
            popup.Closed += (s, e) => DropDownClosed?.Invoke(this, e);

            var root = new Grid();
            root.Children.Add(button);
            root.Children.Add(popup);
            Content = root;
        }
    }
}
