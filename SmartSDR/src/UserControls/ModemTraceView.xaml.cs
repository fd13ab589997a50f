/*
 * Lets radio buttons choose which modem the RapidM view model uses. The handler reads the clicked
 * button's name and sets the choice to "secondary" or "primary".
 */
using System.Windows;
using System.Windows.Controls;
using SmartSDR.ViewModels;

namespace SmartSDR.UserControls;

public partial class ModemTraceView : UserControl
{
    public ModemTraceView()
    {
        InitializeComponent();
    }

    public void SelectModem(object sender, RoutedEventArgs e)
    {
        if (DataContext is not RadioViewModel vm) return;

        var rapidM = vm.RapidMViewModel;

        if (sender is not RadioButton button) return;

        // Any name other than rBtnSecondary, rBtnPrimary included, selects "primary".
        switch (button.Name)
        {
            case "rBtnSecondary":
                rapidM.Rap1ModemToUse = "secondary";
                break;
            case "rBtnPrimary":
            default:
                rapidM.Rap1ModemToUse = "primary";
                break;
        }
    }
}
