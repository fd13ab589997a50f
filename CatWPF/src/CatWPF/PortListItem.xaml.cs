/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace CatWPF
{
    public partial class PortListItem : UserControl
    {
        public PortListItem()
        {
            InitializeComponent();
        }

    }
}
