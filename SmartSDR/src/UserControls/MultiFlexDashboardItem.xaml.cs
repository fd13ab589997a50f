/*
 * Code-behind for a dashboard item control that only loads its XAML.
 */
using System.Windows.Controls;

namespace SmartSDR.UserControls;

public partial class MultiFlexDashboardItem : UserControl
{
    public MultiFlexDashboardItem()
    {
        InitializeComponent();
    }
}
