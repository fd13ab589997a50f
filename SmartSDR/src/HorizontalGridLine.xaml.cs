/*
 * A user control whose content comes entirely from its XAML markup.
 */
using System.Windows.Controls;

namespace SmartSDR
{
    public partial class HorizontalGridLine : UserControl
    {
        public HorizontalGridLine()
        {
            InitializeComponent();
        }
    }
}
