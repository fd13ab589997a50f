/*
 * Code-behind for a meter user control. It exposes one bindable double, MeterBarWidth, as a WPF
 * dependency property that defaults to 0.0 and is read and written through GetValue and SetValue.
 */
using System.Windows;
using System.Windows.Controls;

namespace DAXWPF
{
    public partial class DAXMeter : UserControl
    {
        public static readonly DependencyProperty MeterBarWidthProperty =
            DependencyProperty.Register("MeterBarWidth", typeof(double), typeof(DAXMeter),
                new UIPropertyMetadata(0.0));

        public DAXMeter()
        {
            InitializeComponent();
        }

        public double MeterBarWidth
        {
            get { return (double) GetValue(MeterBarWidthProperty); }
            set { SetValue(MeterBarWidthProperty, value); }
        }
    }
}
