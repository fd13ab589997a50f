extern alias sdr;
using System.Linq;
using Flex.Smoothlake.FlexLib;
using sdr::SmartSDR.ViewModels;
using Xunit;

namespace SmartSDR.Tests;

// SmartSDR's screens that show the radio's messages and its amplifier, through paths that touch no WPF type
public class SdrScreenTests
{
    [Fact]
    public void MessagesTheRadioPutsUpReachTheNotificationsOfTheChosenRadioOnly()
    {
        // IsWan marks the radio as reached over SmartLink, which is what makes the download fail
        // and post an error.
        var radio = new Radio { IsWan = true };
        var notifications = new PushNotificationViewModel { Radio = radio };   // as the main view model hands it the chosen radio
        var dvk = radio.DVK;
        dvk.SendCommand(new DVKCommand(DVKCommandType.Create));
        var vm = new DVKViewModel(radio, dvk) { SelectedRecording = dvk.Recordings.Single() };

        vm.DownloadCommand.Execute(null);   // no file moves over SmartLink
        var message = notifications.Messages.Single();
        Assert.Equal((MessageSeverity.Error, DVKViewModel.DOWNLOAD_DISABLED_OVER_SL), (message.Severity, message.Message));

        // The view model still holds the first radio, so its next error must not land here; the
        // count staying at one proves it.
        notifications.Radio = new Radio();   // another radio chosen
        vm.DownloadCommand.Execute(null);
        Assert.Single(notifications.Messages);
    }

    [Fact]
    public void AmplifierPanelMetersFollowTheAmplifiersPowerSwrTemperatureAndEfficiency()
    {
        var amp = new Amplifier { Model = "PGXL" };
        var vm = new AmplifierViewModel(amp);   // as the radio view model makes it for the active amplifier
        var (fwd, rl, temp, eff) = (new Meter("FWD", MeterUnits.Dbm, 30, 63), new Meter("RL", MeterUnits.Db, 0, 40),
            new Meter("TEMP", MeterUnits.None, 0, 120), new Meter("EFF", MeterUnits.None, 0, 100));
        // Added out of the expected order below, so each panel must pick its meter by what it is,
        // not by the order it arrives in.
        foreach (var meter in new[] { eff, fwd, rl, temp })
            amp.AddMeter(meter);

        Assert.Equal(new[] { fwd, rl, temp, eff }, new[] { vm.FwdPowMeterViewModel.Meter, vm.SwrMeterViewModel.Meter, vm.TempMeterViewModel.Meter, vm.EfficiencyMeterViewModel.Meter });
        // the SWR meter's scale ends at 3, the temperature's runs 30 to 100
        Assert.Equal((1, 3, 30, 100), (vm.SwrMeterViewModel.LowValue, vm.SwrMeterViewModel.HighValue, vm.TempMeterViewModel.LowValue, vm.TempMeterViewModel.HighValue));

        amp.RemoveMeter(temp);   // its meter then shows nothing
        // A value arriving after removal must not bring the temperature panel back.
        temp.Value = 50;
        Assert.Null(vm.TempMeterViewModel);
    }
}
