/*
 * Pairs each SmartSDR view model with a fresh Radio or model object and checks traffic in both
 * directions. A view-model setter or command must reach the model or the Radio's command log, and
 * a change made on the model must show in the view model. In some tests that change must also not
 * be sent back. Where a constructor or member would need WPF, the test builds the object with
 * RuntimeHelpers.GetUninitializedObject or sets private fields by reflection. The internal helpers
 * read the Radio's private command log, invoke non-public methods and wait for the cables a
 * connect reports; the other test classes use them too.
 */
extern alias sdr;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Flex.Smoothlake.FlexLib;
using sdr::SmartSDR.ViewModels;
using Xunit;

namespace SmartSDR.Tests;

// One test a job of SmartSDR, on the stand-in radio, through paths that touch no WPF type
public class SdrJobTests
{
    /// <summary>
    /// Static is included so that Call also reaches static private methods such as
    /// DVKViewModel.isWavFileFormatCorrect. Public is not included, so public members are never
    /// found through these flags.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    // The text commands the radio was sent, in order
    internal static List<string> Commands(Radio radio) => (List<string>)typeof(Radio).GetField("_commands", Private).GetValue(radio);

    /// <summary>
    /// A Type as target means a static call on that type with a null instance; any other target is
    /// searched on its runtime type. GetMethod matches by name alone, so an unknown name gives null
    /// and a NullReferenceException. Values that an out parameter receives are written back into
    /// args.
    /// </summary>
    internal static object Call(object target, string method, params object[] args) =>
        (target as Type ?? target.GetType()).GetMethod(method, Private).Invoke(target is Type ? null : target, args);

    // The cables the radio reports, a little after the connect, for the devices of the setting STANDIN_RADIO_DEVICES
    internal static List<UsbCable> AttachedCables(Radio radio, string devices)
    {
        // The event handler fills the list while SpinUntil reads it, so both sides take its lock.
        // The handler is attached before Connect so that no report is missed.
        var cables = new List<UsbCable>();
        radio.UsbCableAdded += c => { lock (cables) cables.Add(c); };
        // The variable is process-wide and is cleared right after Connect, so Radios connected
        // later see none of these devices.
        Environment.SetEnvironmentVariable("STANDIN_RADIO_DEVICES", devices);
        radio.Connect();
        Environment.SetEnvironmentVariable("STANDIN_RADIO_DEVICES", null);
        // Devices are separated by ';', so one cable is expected per entry, and the assertion
        // fails after 5000 ms without them. The handler stays attached, so cables the radio
        // reports later also land in the returned list.
        Assert.True(SpinWait.SpinUntil(() => { lock (cables) return cables.Count == devices.Split(';').Length; }, 5000));
        return cables;
    }

    [Fact]
    public void FilterPresetsLoadForTheSlicesModeAndGoBackToTheRadio()
    {
        var radio = new Radio { CWPitch = 600 };
        // Preset i gets a low of −100 and a high of 200 + 100·i, so preset 5 has a high of 700.
        for (uint i = 0; i < 6; i++)
            radio.SaveFilterPreset(FilterPresetModeGroup.CW, i, "F" + i, -100, 200 + 100 * (int)i);
        var menu = new FilterPresetMenuViewModel(radio);
        menu.SetModeGroupFromSlice("CW");
        var rows = menu.FilterPresetRows;
        Assert.Equal((FilterPresetModeGroup.CW, "F5", "-100", "700", true), (menu.SelectedModeGroup, rows[5].Name, rows[5].Low, rows[5].High, menu.CanSave));

        rows[0].Low = "-700";   // below minus the radio's CW pitch
        Assert.False(menu.SaveCommand.CanExecute(null));
        Assert.StartsWith("Filter 1:\nLow: Low Cut cannot be below -600", menu.GetAllValidationErrors());
        // Raising the pitch to 800 moves the floor to −800 without touching the row, so the row's
        // validation reads the current pitch from the radio.
        radio.CWPitch = 800;
        Assert.True(menu.CanSave);
        menu.SaveCommand.Execute(null);
        Assert.Equal(-700, radio.GetFilterPreset(FilterPresetModeGroup.CW, 0).LowCut);

        radio.SaveFilterPreset(FilterPresetModeGroup.CW, 1, "NEW", 0, 500);   // another station's change
        Assert.Equal(("NEW", "500"), (rows[1].Name, rows[1].High));
        menu.ResetCommand.Execute(null);
        Assert.Null(radio.GetFilterPreset(FilterPresetModeGroup.CW, 0));
        menu.SetModeGroupFromSlice("FM");   // a mode without presets shows the USB/LSB ones
        Assert.Equal(FilterPresetModeGroup.USBLSB, menu.SelectedModeGroup);
    }

    [Fact]
    public void TunerMetersShowForwardPowerInWattsAndReturnLossAsSwr()
    {
        var tuner = new Tuner { State = "OPERATE" };
        var fwd = new Meter("FWD", MeterUnits.Dbm, 30, 63);
        tuner.AddMeter(fwd);
        var vm = new TunerViewModel(tuner);
        // The FWD meter exists before the view model is made and RL only after, so the view model
        // must also pick up meters added later.
        var rl = new Meter("RL", MeterUnits.Db, 0, 40);
        tuner.AddMeter(rl);
        MeterViewModel power = vm.FwdPowMeterViewModel, swr = vm.SwrMeterViewModel;
        var shown = new List<string>();
        power.PropertyChanged += (s, e) => shown.Add(e.PropertyName);

        // 50 dBm is 10^(50/10) mW = 100 W. The scale's ends, 30 and 63 dBm, are 1 W and about
        // 1995.262 W. The fill is linear in watts: (100 − 1) / (1995.262 − 1) ≈ 4.96%.
        fwd.Value = 50;
        rl.Value = 20;   // reflection coefficient 0.1
        Assert.Equal((1, 1995.262, 100, 4.96), (power.LowValue, Math.Round(power.HighValue, 3), Math.Round(power.Value, 9), Math.Round(power.FillPercentage, 2)));
        // A reflection of 0.1 gives SWR = (1 + 0.1) / (1 − 0.1) ≈ 1.222. The asserted 11.11% fill
        // agrees with a scale from SWR 1 to 3: (1.222 − 1) / 2.
        Assert.Equal((1.222, 11.11), (Math.Round(swr.Value, 3), Math.Round(swr.FillPercentage, 2)));
        Assert.Equal(new[] { "Value", "FillPercentage" }, shown);

        // full reflection reads infinite; the fill stops at the scale's ends
        foreach (var (db, value, fill) in new[] { (0f, double.PositiveInfinity, 100.0), (1f, 17.391, 100.0), (40f, 1.02, 1.0) })
        {
            // At 0 dB the SWR divides by zero. At 1 dB it is about 17.391 and the fill clamps at
            // 100. At 40 dB it is about 1.02 and the fill rounds to 1.
            rl.Value = db;
            Assert.Equal((value, fill), (Math.Round(swr.Value, 3), Math.Round(swr.FillPercentage)));
        }
        fwd.Value = 20;
        Assert.Equal(0, power.FillPercentage);

        // After removal the view model drops its FWD view model. The old one no longer follows the
        // meter and keeps 0.1 W, which is 20 dBm, though the meter now reads 60.
        tuner.RemoveMeter(fwd);
        fwd.Value = 60;
        Assert.Null(vm.FwdPowMeterViewModel);
        Assert.Equal(0.1, power.Value, 9);
    }

    [Fact]
    public void UsbBitCablePinsShowTheCableAndSendItOnlyChanges()
    {
        // The device string yields one UsbBitCable. Its pin 2 is set up on the cable before the
        // view model exists, so the view model reads those values on creation.
        var cable = (UsbBitCable)AttachedCables(new Radio(), "USB Bit 2345 Amp").Single();
        cable.SetBitEnable(2, true);
        cable.SetBitSource(2, UsbCableFreqSource.TxAntenna);
        cable.SetBitOutput(2, UsbBitCableOutputType.Band);
        cable.SetBitBand(2, "20");
        cable.SetBitFreqRange(2, 14, 14.35);
        cable.SetBitTxDelayMs(2, 30);
        var vm = new UsbBitCableViewModel(cable, new() { "ANT1", "ANT2" }, new() { "ANT1" }, new() { "20", "40" }, ImmutableList.Create("A", "B"));
        var sent = new List<string>();
        cable.PropertyChanged += (s, e) => sent.Add(e.PropertyName);
        var pin = vm.PinList[2];
        Assert.Equal((8, true, "TX Antenna", true, "Band", "20", "14.35", 30),
            (vm.PinList.Count, pin.IsEnabled, pin.SelectedSource.Name, pin.SelectedSource.HasTxAntList, pin.SelectedOutputType.Name, pin.SelectedBand, pin.FreqHigh, pin.TxDelayMs));

        pin.SelectedSource = UsbCableViewModel.UsbCableSourceList.Single(s => s.UnderlyingEnumValue == UsbCableFreqSource.SpecifiedSlice);
        (pin.SelectedSlice, pin.FreqLow, pin.IsPttEnabled, pin.PttDelayMs, pin.SelectedBand) = ("B", "7", true, 20, "20");
        // Setting FreqLow sends the whole range, hence BitLowFreq and BitHighFreq together.
        // Setting the band to 20, which it already was, raises nothing.
        Assert.Equal(new[] { "BitSource", "BitOrdinalSlice", "BitLowFreq", "BitHighFreq", "BitPtt", "BitPttDelayMs" }, sent);
        Assert.Equal((UsbCableFreqSource.SpecifiedSlice, "B", 7.0, 14.35, true, 20),
            (cable.BitSource[2], cable.BitOrdinalSlice[2], cable.BitLowFreq[2], cable.BitHighFreq[2], cable.BitPtt[2], cable.BitPttDelayMs[2]));

        // what another client changes shows on the pins, and is not sent back
        sent.Clear();
        // These changes are made on the cable itself. The notifications are only those of the
        // three calls, with the range again giving a low and a high, so the pins' updates write
        // nothing back.
        cable.SetBitEnable(2, false);
        cable.SetBitFreqRange(5, 50.125, 54);
        cable.SetBitSourceTxAnt(5, "ANT1");
        Assert.Equal((false, "50.125", "ANT1"), (pin.IsEnabled, vm.PinList[5].FreqLow, vm.PinList[5].SelectedTxAnt));
        Assert.Equal(new[] { "BitEnable", "BitLowFreq", "BitHighFreq", "BitOrdinalTxAnt" }, sent);
    }

    [Fact]
    public void UsbCatCableFollowsAndSetsTheCableKeepsTheLastLogLinesAndChangesKind()
    {
        var radio = new Radio();
        var cables = AttachedCables(radio, "USB CAT 1234 Rig");
        var removed = new List<UsbCable>();
        radio.UsbCableRemoved += removed.Add;
        var cable = (UsbCatCable)cables.Single();
        cable.Source = UsbCableFreqSource.TxSlice;
        var vm = new UsbCatCableViewModel(cable, new() { "ANT1" }, new() { "ANT2" }, ImmutableList.Create("A", "B"));
        Assert.Equal(("TX Slice", "CAT", "USB CAT Cable Rig (1234)"), (vm.SelectedSource.Name, vm.SelectedType, vm.CableDescription));

        vm.SelectedSource = vm.SourceList.Single(s => s.HasSliceList);
        (vm.SelectedSlice, vm.AutoReport, vm.IsEnabled) = ("B", true, false);
        Assert.Equal((UsbCableFreqSource.SpecifiedSlice, "B", true, false), (cable.Source, cable.SelectedSlice, cable.AutoReport, cable.Enabled));

        (cable.StopBits, cable.Name, cable.SelectedRxAnt) = (SerialStopBits.Two, "Logger", "ANT1");
        Assert.Equal((SerialStopBits.Two, "USB CAT Cable Logger (1234)", "ANT1"), (vm.StopBits, vm.CableDescription, vm.SelectedRxAnt));

        vm.LogMaxNumberOfLines = 2;
        // LogTextReceived is a field-like event, so its delegate is read from the backing field of
        // the same name and invoked as the cable would raise it.
        var log = (EventHandler<LogMessageEventArgs>)typeof(UsbCable).GetField(nameof(UsbCable.LogTextReceived), Private).GetValue(cable);
        foreach (var line in new[] { "FA;", "IF;", "MD;" })
            log(cable, new LogMessageEventArgs(line));
        // With at most 2 lines kept, FA; is dropped, and each kept line ends with \n.
        Assert.Equal("IF;\nMD;\n", vm.AllLoggingText);

        // the radio reports the cable anew as one of the kind chosen
        vm.SelectedType = "Passthrough";
        // The AttachedCables handler is still attached, so the cable the radio reports anew lands
        // last in cables. The CAT cable is removed, and the new cable keeps its serial and name.
        var passthrough = Assert.IsType<UsbPassthroughCable>(cables.Last());
        Assert.Equal((cable, "1234", "Logger"), (removed.Single(), passthrough.SerialNumber, passthrough.Name));
    }

    [Fact]
    public void EqualizerSelectionShowsThatEqualizerOfTheRadioAndIsRemembered()
    {
        var radio = new Radio();
        var tx = radio.FindEqualizerByEQSelect(EqualizerSelect.tx);
        (tx.EQ_enabled, tx.level_63Hz) = (true, 4);
        var eq = new EqualizerViewModel(radio) { EQ_select = EqualizerSelect.tx };
        Assert.Equal((true, 4), (eq.EQ_enabled, eq.level_63Hz));

        eq.level_8000Hz = -6;
        tx.level_125Hz = 3;
        Assert.Equal((-6, 3), (tx.level_8000Hz, eq.level_125Hz));

        eq.EQ_select = EqualizerSelect.rx;
        // With RX selected, the view model shows RX's values. Setting TX's level_32Hz to 9 does
        // not show until TX is selected again.
        tx.level_32Hz = 9;
        Assert.Equal((false, 0, 0), (eq.EQ_enabled, eq.level_63Hz, eq.level_32Hz));
        // A new view model on the same radio starts on the last selection made: RX here, and TX
        // after switching back.
        Assert.Equal(EqualizerSelect.rx, new EqualizerViewModel(radio).EQ_select);
        eq.EQ_select = EqualizerSelect.tx;
        Assert.Equal((EqualizerSelect.tx, 9), (new EqualizerViewModel(radio).EQ_select, eq.level_32Hz));
    }

    [Fact]
    public void LicenceOfTheStandInRadioUnlocksNoFeatureEvenWhereTheHardwareAllowsIt()
    {
        var radio = new Radio { Model = "FLEX-6700", Serial = "1234", IsBigBend = true };
        var vm = new FeatureLicenseViewModel(radio, radio.FeatureLicense);
        radio.CWDecodeAvailable = true;
        Assert.Equal((0, 0, false, false, "1234"), (vm.UnlockedForeverFeatures.Count, vm.IncludedFeatures.Count, vm.HasUnlockedFeatures, vm.HasIncludedFeatures, vm.RadioID));
        Assert.All(new[] { vm.LicenseFeatAutoDX, vm.LicenseFeatDVK, vm.LicenseFeatDivEsc, vm.LicenseFeatNoiseFloor, vm.LicenseFeatPanadapterVisuals, vm.LicenseFeatSmartlink },
            f => Assert.False(f.FeatureEnabled));

        vm.LicenseRefreshCommand.Execute(null);
        // IsRefreshingLicense is true straight after the command. The wait below gives the refresh
        // up to 5000 ms to finish.
        Assert.True(vm.IsRefreshingLicense);
        Assert.True(SpinWait.SpinUntil(() => vm.LicenseSubscriptionEndDateString != null, 5000));   // the last the licence's update sets
        Assert.Equal(("SmartSDR Basic", "None", true, true, 0), (vm.LicenseSubscriptionName, vm.LicenseSubscriptionEndDateString, vm.CanBuySsdrPlus,
            vm.LicenseLastRefreshDate != default, vm.IncludedFeatures.Count));
    }

    [Fact]
    public void AleViewModelsSendLinkSoundingAndMessagesToTheRadio()
    {
        var radio = new Radio();
        var (self, dx) = (new ALE2GStation { Name = "ME", Self = true }, new ALE2GStation { Name = "DX" });
        radio.ALE2G.StationList.AddRange(new[] { self, dx });
        // Object initializers run in order, so ALE2G is assigned before Enable and Sound, which
        // then reach radio.ALE2G.
        var ale2 = new ALE2GViewModel { ALE2G = radio.ALE2G, Enable = true, Sound = true };
        Assert.Equal((self, dx, true, true), (ale2.SelfStationList.Single(), ale2.StationList.Single(), radio.ALE2G.Enable, radio.ALE2G.Sound));

        ale2.SelfStation = self;
        ale2.SetSelfStation();
        ale2.SetLink(dx);
        Assert.True(ale2.Link);
        ale2.LQAPoll(dx);
        ale2.SendAmd(dx, "QRV", false);
        ale2.Unlink();
        Assert.False(ale2.Link);
        Assert.Equal(new[] { "ale 2g self=ME", "ale 2g link station=DX", "ale 2g lqa poll=DX", "ale 2g msg station=DX \"QRV\"", "ale 2g unlink" }, Commands(radio));

        radio.ALE2G.Status = new ALE2GStatus { Self = "ME", State = "Sounding" };
        var ale3 = new ALE3GViewModel { ALE3G = radio.ALE3G };
        ale3.SetLink(new ALE3GStation { Name = "K3" });
        radio.ALE3G.Status = new ALE3GStatus { State = "Linked", Mode = "On" };
        Assert.Equal((true, "ME", "K3", true), (ale2.StateIsIdleOrSounding, ale2.DisplayedSelfStation, ale3.DisplayedLinkedStation, ale3.Link));
        radio.ALE3G.Status = new ALE3GStatus { State = "Scanning", Mode = "Off" };
        Assert.Equal(("Unlinked", true), (ale3.DisplayedLinkedStation, ale3.IsModeOff));
    }

    [Fact]
    public void NavtexViewFollowsTheTransmitEngineAndResetsIt()
    {
        var radio = new Radio();
        var navtex = new NAVTEX();
        var vm = new NAVTEXViewModel(radio, navtex) { MsgText = "GALE", TransmitFreqHzStr = "0490,000 Hz" };
        // The frequency text is reduced to digits: 0490,000 Hz loses its leading zero, comma and
        // unit and becomes 490000.
        Assert.Equal(("490000", 24, "ABCDEFGHIJKLTVWXYZ"), (vm.TransmitFreqHzStr, vm.TXIdents.Count, string.Concat(vm.SubjInds)));

        // The engine is toggled directly, not through the view model. The view model follows
        // NAVTEX's status: the button offers Deactivate, the frequency locks and sending opens.
        navtex.TryToggleNAVTEX(490000);
        Assert.Equal((NAVTEXStatus.Activated, "Deactivate", true, true), (vm.Status, vm.ActivateBtnMsg, vm.TransmitFreqLocked, vm.CanSend));
        navtex.Send(new NAVTEXMsg(null, null, null, 'A', 'B', "GALE", NAVTEXMsgStatus.NotSent));
        Assert.Equal(("GALE", ""), (vm.Msgs.Single().MsgStr, vm.MsgText));
        navtex.TryToggleNAVTEX(490000);
        Assert.Equal(("Activate", false, false), (vm.ActivateBtnMsg, vm.TransmitFreqLocked, vm.CanSend));

        vm.ResetNAVTEXCommand.Execute(null);
        Assert.Equal(new[] { "navtex reset", "sub navtex all" }, Commands(radio));
    }

    [Fact]
    public void TnfViewModelEditsItsNotchWithinLimitsAndClosesIt()
    {
        var radio = new Radio();
        TNF tnf = null, removed = null;
        radio.TNFAdded += t => tnf = t;
        radio.TNFRemoved += t => removed = t;
        radio.RequestTNF(14.2, 0);
        var vm = new TNFViewModel(tnf);   // as the TNF manager makes it for a TNF the radio adds
        Assert.Equal((14.2, 1u, 0.001), (vm.Frequency, vm.Depth, vm.Bandwidth));

        (vm.Depth, vm.Bandwidth) = (4, 0.0061);
        vm.Bandwidth = 0.000004;
        // Depth 4 and bandwidths of 0.0061 and 0.000004 are all refused and leave the TNF
        // unchanged. Depth 3 and 0.006 are accepted below.
        Assert.Equal((1u, 0.001), (tnf.Depth, tnf.Bandwidth));
        (vm.Depth, vm.Bandwidth, vm.Permanent, vm.Frequency) = (3, 0.006, true, 14.21);
        Assert.Equal((3u, 0.006, true, 14.21), (tnf.Depth, tnf.Bandwidth, tnf.Permanent, tnf.Frequency));

        tnf.Frequency = 14.25;   // dragged by another station
        Assert.Equal(14.25, vm.Frequency);
        vm.Close(true);
        Assert.Same(tnf, removed);
    }

    [Fact]
    public void CwxMacrosAndSettingsGoBothWaysBetweenPanelAndRadio()
    {
        var radio = new Radio();
        var cwx = radio.GetCWX();
        cwx.SetMacro(0, "CQ TEST");
        // what choosing its radio does (RadioViewModel, which hands the radio over, holds WPF types)
        var vm = new CWXViewModel();
        typeof(CWXViewModel).GetField("_cwx", Private).SetValue(vm, cwx);
        // CWXReady loads macros and settings from _cwx, so it has to follow the field assignment.
        Call(vm, "CWXReady");
        // Macro1 maps to CWX macro index 0, Macro12 to index 11 and Macro5 to index 4.
        Assert.Equal("CQ TEST", vm.Macro1);

        (vm.Macro12, vm.Delay, vm.QskEnabled) = ("73", 30, true);
        Assert.Equal(("73", 30, true), (cwx.Macros[11], cwx.Delay, cwx.QskEnabled));
        cwx.SetMacro(4, "5NN");
        (cwx.Delay, radio.CWSpeed) = (10, 25);
        Assert.Equal(("5NN", 10, 25), (vm.Macro5, vm.Delay, vm.Speed));
    }

    [Fact]
    public void DvkNamesAndClearsTheSelectedRecordingAndMovesNoFileOverSmartLink()
    {
        // With IsWan set, upload and download are disabled and the upload tooltip is the
        // over-SmartLink text, while recording stays enabled.
        var radio = new Radio { IsWan = true };
        var dvk = radio.DVK;
        dvk.SendCommand(new DVKCommand(DVKCommandType.Create));   // before the view model listens: it takes lists in on the WPF dispatcher
        var rec = dvk.Recordings.Single();
        var vm = new DVKViewModel(radio, dvk) { SelectedRecording = rec };
        Assert.Equal((false, false, DVKViewModel.UPLOAD_DISABLED_OVER_SL, true, "(ID 1)"),
            (vm.UploadButtonEnabled, vm.DownloadButtonEnabled, vm.UploadButtonToolTip, vm.RecordButtonEnabled, vm.CurrentActionId));

        // the handler the view model puts on each recording it lists, for a name typed into the list
        rec.Name = "CQ";
        Call(vm, "DVKRecording_PropertyChanged", rec, new PropertyChangedEventArgs(nameof(rec.Name)));
        vm.ClearCommand.Execute(null);
        // Skip(1) passes over the command the Create sent. The name change and the clear each send
        // one command for ID 1.
        Assert.Equal(new[] { "dvk naming id=1", "dvk clear id=1" }, Commands(radio).Skip(1));
    }

    [Fact]
    public async Task DvkRecordingDownloadedFromTheRadioUploadsBack()
    {
        var radio = new Radio { IP = IPAddress.Loopback };
        radio.DVK.SendCommand(new DVKCommand(DVKCommandType.Create));
        radio.DVK.SendCommand(new DVKCommand(DVKCommandType.Create));
        var (recorded, target) = (radio.DVK.Recordings.First(), radio.DVK.Recordings.Last());
        recorded.DurationMilliseconds = 500;   // as the radio reports a recording

        // what the Download button does once a folder is chosen, then the Upload button with that file
        string dir = Directory.CreateTempSubdirectory("dvk").FullName;
        string wav = await radio.DVK.DownloadWAVFile(dir, recorded.Id, "CQ");
        var args = new object[] { wav, "" };
        // The check hands its message back through args[1], which xUnit shows if the assertion
        // fails.
        Assert.True((bool)Call(typeof(DVKViewModel), "isWavFileFormatCorrect", args), (string)args[1]);
        radio.DVK.SendCommand(new DVKCommand(DVKCommandType.Upload, target.Id));
        var upload = typeof(DVKViewModel).Assembly.GetType("SmartSDR.Utils.Wpf.FileOperations").GetMethod("UploadFile");
        Assert.True((bool)upload.Invoke(null, new object[] { radio, wav, "dvk_recording", null }));
        // The 500 ms duration reaching target shows that the uploaded file carried the downloaded
        // recording's length.
        Assert.Equal(500, target.DurationMilliseconds);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void XvtrSettingsGoToTheTransverterWithTheLoShown()
    {
        // Xvtr's constructor is non-public, so it is reached through Activator with the same
        // flags, given a new Radio and index 0.
        var xvtr = (Xvtr)Activator.CreateInstance(typeof(Xvtr), Private, null, new object[] { new Radio(), 0 }, null);   // as the radio makes it
        // made without its constructor, whose brushes need WPF, and given its transverter
        var vm = (XvtrViewModel)RuntimeHelpers.GetUninitializedObject(typeof(XvtrViewModel));
        typeof(XvtrViewModel).GetField("_xvtr", Private).SetValue(vm, xvtr);

        (vm.Name, vm.Order, vm.RFFreq) = ("2m", 2, 144);
        Assert.Equal("", vm.LOFreqStr);
        vm.IFFreq = 28;
        // LO = RF − IF = 144 − 28 = 116, shown with three decimals.
        Assert.Equal("116.000", vm.LOFreqStr);
        vm.IFFreq = 150;   // an LO below zero
        // 144 − 150 = −6, below zero, so no LO is shown.
        Assert.Equal("", vm.LOFreqStr);
        (vm.LOError, vm.RXGain, vm.RXOnly, vm.MaxPower) = (250, 10.5, true, 5);
        // LOError 250 set on the view model is stored divided by 1e6, so multiplying back gives
        // 250.
        Assert.Equal(("2m", 2, 144, 150, 250, 10.5, true, 5), (xvtr.Name, xvtr.Order, xvtr.RFFreq, xvtr.IFFreq, Math.Round(xvtr.LOError * 1e6, 6), xvtr.RXGain, xvtr.RXOnly, xvtr.MaxPower));
    }
}
