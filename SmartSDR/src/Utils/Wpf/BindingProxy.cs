/*
 * A Freezable holding one bindable Data value; CreateInstanceCore returns a new BindingProxy so
 * WPF can create copies of it when cloning or freezing.
 */
using System.Windows;

namespace SmartSDR.Utils.Wpf
{
    public class BindingProxy : Freezable
    {
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public object Data
        {
            get { return (object)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy));
    }
}
