/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace SmartSDR.UserControls;

public partial class MS110DemoItem : UserControl
{
    public MS110DemoItem()
    {
        InitializeComponent();
    }
}
