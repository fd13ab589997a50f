/*
 * Code-behind that only calls InitializeComponent to build the control from its XAML markup and
 * adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for LoadingAnimation.xaml
    /// </summary>
    public partial class LoadingAnimation : UserControl
    {
        public LoadingAnimation()
        {
            this.InitializeComponent();
        }
    }
}
