/*
 * Checks rules that need little or no radio state. These cover how bands are named and which bands
 * and segments fall in a view, and how a filter preset row validates its cuts. They also cover how
 * FlexControl maps knob functions to names and which button drives the knob, how the ALE composite
 * panel filters callees by link type, and which WAV files the DVK accepts. Objects whose
 * constructors would need the main window are created uninitialized, and private checks are
 * reached through SdrJobTests.Call.
 */
extern alias sdr;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Flex.Smoothlake.FlexLib;
using sdr::SmartSDR;
using sdr::SmartSDR.Models;
using sdr::SmartSDR.ViewModels;
using Xunit;
using KnobFunction = sdr::SmartSDR.FlexControlInterface.KnobFunction;

namespace SmartSDR.Tests;

// The rules SmartSDR's jobs rest on
public class SdrRuleTests
{
    [Fact]
    public void BandPlanNamesBandsAndFindsTheBandsAndSegmentsInView()
    {
        var (b20, b17) = (new Band(14.0, 14.35, true), new Band(18.068, 18.168, true));
        var cw = new Segment(14.0, 14.07, "CW", "Blue");
        var (digital, phone, cw17) = (new Segment(14.07, 14.15, "DIG", "Green"), new Segment(14.15, 14.35, "PHONE", "Red"), new Segment(18.068, 18.095, "CW", null));
        var plan = new BandPlan("IARU1", new() { b20, b17 }, new() { cw, digital, phone, cw17 });

        // A band built from f to f + 0.01 takes its name from that frequency. 3.0 lies in no known
        // band and is named Unknown.
        Assert.Equal(new[] { "2200m", "630m", "60m", "20m", "17m", "2m", "Unknown" },
            new[] { 0.1357, 0.472, 5.3515, 14.0, 18.068, 144.0, 3.0 }.Select(f => new Band(f, f + 0.01, false).Name));
        // Edges count: 20m ends at 14.35 and 17m starts at 18.068, exactly the view's ends, and
        // both are visible. The gap from 14.36 to 18.0 shows no band.
        Assert.Equal(new[] { b20, b17 }, plan.GetVisibleBands(14.35, 18.068));
        Assert.Empty(plan.GetVisibleBands(14.36, 18.0));
        // The view 14.06 to 14.07 overlaps CW and touches digital's lower edge, which is enough to
        // include digital. Phone, from 14.15, is out.
        Assert.Equal(new[] { cw, digital }, plan.GetVisibleSegments(14.06, 14.07));
        Assert.Equal(new[] { cw17 }, plan.GetSegmentsForBand(b17));
        // A null colour reads as an empty string.
        Assert.Equal(("", "IARU1"), (cw17.ColorName, plan.RegionName));
    }

    [Fact]
    public void FilterPresetRowsKeepCutsValidApartAndInsideTheModesLimits()
    {
        // The row gets a CW pitch of 600, an RTTY mark of 2125 and a shift of 170.
        // ValidationErrors is empty for a valid row and otherwise holds one line per failing
        // field.
        string Errors(FilterPresetModeGroup? group, string low, string high, string name = "F1") =>
            new FilterPresetRowViewModel { ModeGroup = group, CWPitch = 600, RTTYMark = 2125, RTTYShift = 170, Name = name, Low = low, High = high }.ValidationErrors;

        // One valid row per group is checked. Null means no mode group, bounded only by ±12000.
        foreach (var (group, low, high) in new (FilterPresetModeGroup?, string, string)[] {
            (FilterPresetModeGroup.USBLSB, "0", "2900"), (FilterPresetModeGroup.CW, "-600", "600"), (FilterPresetModeGroup.RTTY, "-300", "200"), (null, "-12000", "12000") })
            Assert.Equal("", Errors(group, low, high));
        Assert.Equal("Name: Max 4 characters", Errors(null, "0", "100", "WIDER"));
        Assert.Equal("Low: Must be a valid integer", Errors(null, "1k", "100"));
        Assert.Equal("High: Must be within range -12000 to 12000", Errors(null, "0", "12001"));
        // Equal cuts fail on both fields, with Low's message first and the two joined by \n.
        Assert.Equal("Low: Low Cut (100) must be lower than High Cut (100)\nHigh: High Cut (100) must be greater than Low Cut (100)", Errors(null, "100", "100"));
        // 130 − 100 = 30 Hz, under the 50 Hz minimum, and only High reports it.
        Assert.Equal("High: Low Cut (100) and High Cut (130) must be at least 50Hz apart", Errors(null, "100", "130"));
        Assert.StartsWith("Low: Low Cut cannot be below zero", Errors(FilterPresetModeGroup.USBLSB, "-100", "2000"));
        Assert.Equal("Low: Low Cut cannot be above -125 (Lower Tone)", Errors(FilterPresetModeGroup.RTTY, "-100", "200"));
        Assert.Equal("Low: Low Cut cannot be below -9790 for RTTY", Errors(FilterPresetModeGroup.RTTY, "-9800", "200"));
        // 2210 = 2125 + 170 / 2, the mark plus half the shift.
        Assert.Equal("High: High Cut cannot be above 2210 (RTTY Mark + 1/2 RTTY Shift)", Errors(FilterPresetModeGroup.RTTY, "-300", "2300"));
        Assert.Equal("High: High Cut cannot be below 125 (Upper Tone)", Errors(FilterPresetModeGroup.RTTY, "-300", "100"));
    }

    [Fact]
    public void FlexControlNamesEveryKnobFunctionAndOnlyAdjustmentsTakeTheKnob()
    {
        // made without its constructor, which needs the main window's view model
        var fc = (FlexControlInterface)RuntimeHelpers.GetUninitializedObject(typeof(FlexControlInterface));
        // Mapping every name in KnobFunctionList gives the enum's values in declared order, and
        // the mapping back gives the list, so the two match one to one in the same order.
        Assert.Equal(Enum.GetValues<KnobFunction>(), FlexControlInterface.KnobFunctionList.Select(fc.String2KnobFunction));
        Assert.Equal(FlexControlInterface.KnobFunctionList, Enum.GetValues<KnobFunction>().Select(fc.KnobFunction2String));

        fc.LastButtonPressed = fc.String2Button("Middle");
        fc.ButtonMiddleFunction = KnobFunction.AdjustAPF;
        fc.ButtonLeftFunction = KnobFunction.CWSpeed;   // not the button last pressed
        // CurrentKnobFunction follows the function of the button last pressed, Middle here, not
        // Left.
        Assert.Equal(KnobFunction.AdjustAPF, fc.CurrentKnobFunction);
        // the button's own actions (macro, MOX, slice, squelch) leave the knob on what it adjusted
        foreach (var action in new[] { KnobFunction.CWX12, KnobFunction.MOX, KnobFunction.ChangeActiveSlice, KnobFunction.SplitActiveSlice, KnobFunction.SquelchEnabled })
        {
            // Giving the pressed button a non-adjusting action leaves the knob on AdjustAPF.
            fc.ButtonMiddleFunction = action;
            Assert.Equal(KnobFunction.AdjustAPF, fc.CurrentKnobFunction);
        }
    }

    [Fact]
    public void AleCompositeOffersTheCalleesOfTheLinkTypeFromTheChosenConfiguration()
    {
        var radio = new Radio();
        var (k1, k2, net) = (new ALE2GStation { Name = "K1" }, new ALE2GStation { Name = "K2" }, new ALE2GNetwork { Name = "NET" });
        var config = new ALEConfiguration { Name = "C1", IsValid = true, Has2GConfig = true, Valid2GConfig = true, Has3GConfig = true };
        config.Stations2G.AddRange(new[] { k1, k2 });
        config.Stations3G.Add(new ALE3GStation { Name = "K3" });   // not offered: its 3G part is not valid
        config.Networks2G.Add(net);
        config.StationGroups.Add(new ALEStationGroup { Name = "GRP" });
        var ale = new ALECompositeViewModel { ALEComposite = radio.ALEComposite };
        ale.ConfigurationList.Add(config);
        // The configuration is chosen by its name, and the radio's ALEComposite takes it as the
        // selected one.
        ale.ALEConfigChangeCommand.Execute("C1");
        Assert.Same(config, radio.ALEComposite.SelectedALEConfig);

        string Callees(string linkType)
        {
            ale.ALELinkTypeChangeCommand.Execute(linkType);
            return string.Join(",", ale.FilteredCallees.Select(c => c.Name)) + " " + ale.CalleeSelectLabel;
        }
        // Each link type gives its own callee list and label: networks, station groups, nothing
        // for multipoint and the 2G stations for a group call. K3 never appears because
        // Valid3GConfig stays false.
        Assert.Equal("NET Select network:", Callees("NetworkCall"));
        Assert.Equal("GRP Select station group:", Callees("AddressGroup"));
        Assert.Equal(" Select multipoint:", Callees("MultipointCall"));
        Assert.Equal("K1,K2 Select station(s):", Callees("GroupCall"));

        // In a group call, choosing K2, K1 and then K2 again keeps the first order and does not
        // add K2 twice, while CalleeName stays empty.
        foreach (var callee in new[] { k2, k1, k2 })
            ale.ALECalleeChangeCommand.Execute(callee);
        Assert.Equal(("K2,K1", ""), (ale.CalleesInGroupCall, ale.CalleeName));
        Assert.Equal("K1,K2 Select station:", Callees("Address"));
        // In Address mode a chosen station becomes CalleeName and the group field empties.
        ale.ALECalleeChangeCommand.Execute(k1);
        Assert.Equal(("", "K1"), (ale.CalleesInGroupCall, ale.CalleeName));
        ale.CalleesInGroupLostFocusCommand.Execute(null);   // the empty group field shows its hint until it has focus
        Assert.Equal(ALECompositeViewModel.CalleesInGroupCallDefaultText, ale.CalleesInGroupCall);
        ale.CalleesInGroupGotFocusCommand.Execute(null);
        Assert.Equal("", ale.CalleesInGroupCall);
        ale.ALESoundCommand.Execute(null);
        // The log holds only this command, so choosing the configuration, link types and callees
        // sent nothing to the radio.
        Assert.Equal("ale sound=t", SdrJobTests.Commands(radio).Single());
    }

    [Fact]
    public void DvkTakesOnlyStereo16BitWavFilesAt24kHz()
    {
        string dir = Directory.CreateTempSubdirectory("sdr").FullName;
        // Writes a minimal WAV: a RIFF header with a zero size, a 4-byte LIST chunk before fmt, a
        // 16-byte PCM format chunk and a 4-byte data chunk. Each case gets its own file name.
        string Check(short channels, int rate, short bits, string riff = "RIFF")
        {
            string path = Path.Combine(dir, $"{channels}-{rate}-{bits}-{riff}.wav");
            using (var w = new BinaryWriter(File.Create(path), Encoding.ASCII))
            {
                w.Write(Encoding.ASCII.GetBytes(riff + "\0\0\0\0WAVELIST"));
                w.Write(4);   // a chunk before the format: skipped
                w.Write(Encoding.ASCII.GetBytes("INFOfmt "));
                w.Write(16);
                // Format code 1 is PCM. Byte rate and block align derive from rate, channels and
                // bits, so the valid case has 24000 × 2 × 16 / 8 = 96000 bytes per second.
                w.Write((short)1); w.Write(channels); w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(4);
                w.Write(0);
            }
            var args = new object[] { path, "" };
            bool valid = (bool)SdrJobTests.Call(typeof(DVKViewModel), "isWavFileFormatCorrect", args);
            // On failure the message comes back through args[1], with the path in it replaced by
            // f.
            return valid ? "" : ((string)args[1]).Replace(path, "f");
        }

        Assert.Equal("", Check(2, 24000, 16));
        Assert.StartsWith("This WAV file (f) has 1 channel of audio.", Check(1, 24000, 16));
        // The message gives the rate in thousands, so 48000 appears as 48ksps.
        Assert.StartsWith("This WAV file (f) has a sample rate of 48ksps.", Check(2, 48000, 16));
        Assert.StartsWith("This WAV file (f) has 8 bits per sample.", Check(2, 24000, 8));
        Assert.StartsWith("This WAV file (f) does not contain a valid RIFF header.", Check(2, 24000, 16, "RIFX"));
        string cut = Path.Combine(dir, "cut.wav");   // a copy that stopped before the format
        // The file stops just after the fmt tag, with no size or format fields following.
        File.WriteAllBytes(cut, Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt "));
        var args = new object[] { cut, "" };
        Assert.False((bool)SdrJobTests.Call(typeof(DVKViewModel), "isWavFileFormatCorrect", args));
        // In this case the full path stays in the message.
        Assert.Equal("This WAV file (" + cut + ") ended unexpectedly. It may be corrupted.", args[1]);
        Directory.Delete(dir, true);
    }
}
