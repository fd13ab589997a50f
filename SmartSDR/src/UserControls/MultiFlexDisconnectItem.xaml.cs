/*
 * Code-behind for a disconnect item control that only loads its XAML.
 */
using System.Windows.Controls;

namespace SmartSDR.UserControls;

public partial class MultiFlexDisconnectItem : UserControl
{
    public MultiFlexDisconnectItem()
    {
        InitializeComponent();
    }
}
