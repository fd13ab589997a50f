/*
 * Code-behind for a user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace SmartSDR
{
    public partial class VerticalGridLine : UserControl
    {
        public VerticalGridLine()
        {
            InitializeComponent();
        }
    }
}
