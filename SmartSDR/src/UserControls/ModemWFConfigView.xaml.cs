/*
 * Code-behind for a modem waveform configuration panel. It limits typed input to digits and passes
 * the two configure buttons on to the RapidM view model of the bound RadioViewModel. It also fills
 * the PSK or MS110C fields from that view model's current settings. Each handler does nothing when
 * the DataContext is not a RadioViewModel or has no RapidM view model.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SmartSDR.ViewModels;

namespace SmartSDR.UserControls;

public partial class ModemWFConfigView : UserControl
{
    public ModemWFConfigView()
    {
        InitializeComponent();
        // Runs right after InitializeComponent, so fields are filled only if the DataContext
        // already holds a RadioViewModel at construction.
        initializeConfigFields();
    }

    #region Event Handlers

    /// <summary>
    /// Marks the typed text handled, which rejects it, when it contains any non-digit. For example,
    /// "12" passes, while "1a" or "-" is blocked.
    /// </summary>
    private void NumericEntryOnly(object sender, TextCompositionEventArgs e)
    {
        Regex regex = new Regex("[^0-9]+");
        e.Handled = regex.IsMatch(e.Text);
    }

    private void btnConfigurePSKWaveform_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not RadioViewModel vm || vm.RapidMViewModel is null) return;

        vm.RapidMViewModel.ConfigurePSK();
    }

    private void btnConfigureMS110CWaveform_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not RadioViewModel vm || vm.RapidMViewModel is null) return;

        vm.RapidMViewModel.ConfigureMS110C();
    }

    #endregion Event Handlers

    #region Private

    private void initializeConfigFields()
    {
        if (DataContext is not RadioViewModel vm) return;
        if (vm.RapidMViewModel is null) return;

        // Only "psk" or "ms110c" fills anything; any other modulation leaves every control
        // unchanged.
        if (vm.RapidMViewModel.Modulation == "psk")
        {
            ComboPSKWaveform.SelectedItem = vm.RapidMViewModel.CurrentPSKWaveform;
            ComboPSKDataRate.SelectedItem = vm.RapidMViewModel.CurrentPSKRate;
            ComboPSKInterleaver.SelectedItem = vm.RapidMViewModel.CurrentPSKInterleaver;
            ChkPSKEnc.IsChecked = vm.RapidMViewModel.CurrentPSKENC;
            ChkPSKISB.IsChecked = vm.RapidMViewModel.CurrentPSKISB;
        }
        else if (vm.RapidMViewModel.Modulation == "ms110c")
        {
            ComboMSWaveform.SelectedItem = vm.RapidMViewModel.CurrentMS110CWaveform;
            ComboMSBandwidth.SelectedItem = vm.RapidMViewModel.CurrentMS110CBandwidth;
            ComboMSInterleaver.SelectedItem = vm.RapidMViewModel.CurrentMS110CInterleaver;
            ComboMSConstraint.SelectedItem = vm.RapidMViewModel.CurrentMS110CConstraint;
            // TLC and preamble go into text boxes, so their values are shown through ToString.
            TxtBoxMSTLC.Text = vm.RapidMViewModel.CurrentMS110CTLC.ToString();
            TxtBoxMSPreamble.Text = vm.RapidMViewModel.CurrentMS110CPreamble.ToString();
        }
    }

    #endregion Private
}
