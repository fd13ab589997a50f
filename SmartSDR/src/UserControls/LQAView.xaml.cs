/*
 * Code-behind that only builds this view from its XAML markup.
 */
using System.Windows.Controls;

namespace SmartSDR.UserControls
{
    public partial class LQAView : UserControl
    {
        public LQAView()
        {
            InitializeComponent();
        }
    }
}
