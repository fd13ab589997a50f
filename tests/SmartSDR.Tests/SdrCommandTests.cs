/*
 * Executes the commands that SmartSDR's panels bind to, as a button press would. Each test then
 * checks either the model the view model wraps or the text commands the Radio recorded, which it
 * reads through SdrJobTests.Commands. Each test makes its own Radio or Tuner, so nothing carries
 * over between tests.
 */
extern alias sdr;
using System;
using System.Collections.Generic;
using System.Linq;
using Flex.Smoothlake.FlexLib;
using sdr::SmartSDR.ViewModels;
using Xunit;
using static SmartSDR.Tests.SdrJobTests;

namespace SmartSDR.Tests;

// The commands of SmartSDR's TX panel, amplifier, tuner, ESC and modem manager, on the stand-in radio, as the views reach them
public class SdrCommandTests
{
    [Fact]
    public void ApdResetForgetsWhatTheEqualizerLearned()
    {
        var radio = new Radio();
        var vm = new APDViewModel(radio, radio.APD);   // as the radio view model makes it
        // The flag is set on the model, not the view model, so the next assertion shows that
        // EqualizerActive reads through to radio.APD.
        radio.APD.EqualizerActive = true;
        Assert.True(vm.EqualizerActive);

        vm.ApdResetCommand.Execute(null);
        Assert.False(vm.EqualizerActive);
    }

    [Fact]
    public void TunerCyclesOperateBypassStandbyAndTunes()
    {
        var tuner = new Tuner();
        var vm = new TunerViewModel(tuner);
        var states = new List<(bool, bool)>();
        for (int i = 0; i < 3; i++)
        {
            vm.CycleStateCommand.Execute(null);
            states.Add((tuner.IsOperate, tuner.IsBypass));
        }
        // Each pair is (IsOperate, IsBypass) after one press, so three presses from a new Tuner's
        // state go from operate to bypass to standby.
        Assert.Equal(new[] { (true, false), (true, true), (false, false) }, states);

        vm.AutoTuneCommand.Execute(null);
        Assert.True(vm.IsTuning);
    }

    [Fact]
    public void AmplifierResetIsSentAndClearsTheFaults()
    {
        var radio = new Radio();
        var vm = new HAAPIViewModel(radio, radio.HAAPI);
        Call(vm, "OnHaapiFault", "PA", "over temperature");   // the handler it puts on the amplifier's fault event
        Assert.Equal((true, 1), (vm.IsFaulted, vm.AmplifierFaultsAndWarnings.Count));

        vm.AmplifierResetCommand.Execute(null);
        Assert.Equal((false, 0), (vm.IsFaulted, vm.AmplifierFaultsAndWarnings.Count));
        // Commands holds everything sent since the Radio was made, so this exact one-element match
        // also shows that the fault handler sent nothing.
        Assert.Equal(new[] { "amplifier reset" }, Commands(radio));
    }

    [Fact]
    public void EscOffsetTurnsThePhaseHalfACircleWithinOneTurn()
    {
        var radio = new Radio();
        var slice = radio.RequestSlice(new Panadapter(), "USB", 14.2);
        var vm = new ESCViewModel(slice) { ESCPhaseShiftRadians = 1 };   // as the slice view model makes it

        vm.ESCAddOffsetCommand.Execute(null);
        // Adding π to 1 gives about 4.1416, still below 2π. The comparison is to 9 decimal places
        // because 1 + π is not exact as a double.
        Assert.Equal(1 + Math.PI, slice.ESCPhaseShift, 9);
        vm.ESCAddOffsetCommand.Execute(null);
        // A second π makes 1 + 2π, past one full turn, so the stored phase wraps back to 1.
        Assert.Equal(1, slice.ESCPhaseShift, 9);
    }

    [Fact]
    public void LqaPollsTheStationsGenerationAndRefreshesAll()
    {
        var radio = new Radio();
        radio.ALE3G.StationList.Add(new ALE3GStation { Name = "K3" });
        var vm = new LQAViewModel(radio.ALE2G, radio.ALE3G, radio.ALE4G);

        // The station handed to the poll is a new object that only shares K3's name, so the lookup
        // in ALE3G's list matches by name.
        vm.PollStartCommand.Execute(new ALE3GStation { Name = "K3" });   // the callee chosen in the list
        vm.PollStartCommand.Execute(new ALE2GStation { Name = "XX" });   // a station no generation lists
        vm.RefreshLQACommand.Execute(null);
        // The unlisted XX adds no line. The refresh asks each generation in the order 2G, 3G, 4G,
        // and 2G sends two requests.
        Assert.Equal(new[] { "ale 3g lqa poll=K3", "ale 2g lqa scores", "ale 2g lqa values", "ale 3g lqa snr", "ale 4g lqa snr" }, Commands(radio));
    }

    [Fact]
    public void TelnetTraceShowsTheRadiosLinesSubscribesTopicsAndClears()
    {
        var radio = new Radio();
        var vm = new TracerViewModel(radio);
        vm.Init();
        typeof(Radio).GetProperty(nameof(Radio.TelnetTraceOutput)).SetValue(radio, new List<string> { "ale 2g idle", "hfdl up" });   // what the device reports
        Assert.Equal("ale 2g idle\nhfdl up", vm.TelnetTraceOutput);

        vm.TraceHFDL = true;
        vm.ClearTelnetTraceCommand.Execute(null);
        // The joined log is exactly the HFDL subscription, so Init and the clear send no command
        // of their own.
        Assert.Equal(("", "sub hfdl all"), (vm.TelnetTraceOutput, string.Join("|", Commands(radio))));
    }

    [Fact]
    public void MessengerSendsTheMessageOnceByTheChosenWay()
    {
        var radio = new Radio();
        var vm = new RapidMViewModel(radio) { MessengerMessage = "QSL", MessengerSelection = MessengerSelection.PSK };

        vm.SendMessageMessengerCommand.Execute(null);
        // The first send clears MessengerMessage, so the second call has an empty message and
        // sends nothing, as the single logged line shows.
        vm.SendMessageMessengerCommand.Execute(null);
        Assert.Equal(("", "rapidm messenger send via=psk msg=\"QSL\""), (vm.MessengerMessage, string.Join("|", Commands(radio))));

        // quotes in the message stay inside its field
        vm.MessengerMessage = "5NN \"73\"";
        vm.SendMessageMessengerCommand.Execute(null);
        // Double quotes inside the text become single quotes before the text is wrapped in the msg
        // field's own quotes.
        Assert.Equal("rapidm messenger send via=psk msg=\"5NN '73'\"", Commands(radio).Last());
    }

    [Fact]
    public void Ale2GLinkPartnerShowsTheLinkedStation()
    {
        var radio = new Radio();
        var vm = new ALE2GViewModel { ALE2G = radio.ALE2G };

        vm.SetLink(new ALE2GStation { Name = "DX" });
        Assert.Equal("DX", vm.DisplayedLinkedStation);
        vm.Unlink();
        Assert.Equal("Unlinked", vm.DisplayedLinkedStation);
    }
}
