/*
 * Tests DAX's stream view models against a FlexLib Radio with no audio driver present. A
 * DaxViewModel is made without running its constructor, streams are built on it, and
 * ConnectDaxStreamsForRadio hands them a radio. From then on the radio's connection, stations,
 * slices, panadapters and TX stream drive each stream's StreamState, which the tests read after
 * each change. The last two tests reach into the mic stream's choice of sample rate and the render
 * provider's float to 32-bit conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DAXWPF;
using DAXWPF.Audio;
using Flex.Smoothlake.FlexLib;
using Flex.Util;
using Xunit;

// The stand-in radio's station setting is read from the process's environment when a radio connects
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartSDR.Tests;

// DAX's streams without the audio driver: every line's pipe fails to open, as where the driver is not installed
public class DaxTests
{
    // DaxViewModel without the window's MainViewModel (its brushes need WPF): the streams read only its radio state
    private static DaxViewModel NewDax() => (DaxViewModel)RuntimeHelpers.GetUninitializedObject(typeof(DaxViewModel));

    /// <summary>
    /// Uses firmware new enough for DAX and connects the radio before handing it over, so the
    /// streams start from a connected radio.
    /// </summary>
    private static Radio ConnectedRadio(DaxViewModel dax)
    {
        var radio = new Radio { Version = FlexVersion.Parse("3.0.0.0") };
        radio.Connect();
        dax.ConnectDaxStreamsForRadio(radio);
        return radio;
    }

    [Fact]
    public void ChoosingARadioStartsTheStreamsAndItsDisconnectStopsThem()
    {
        var dax = NewDax();
        var mic = new MICAudioStreamViewModel(dax);
        var rx = new AudioStreamViewModel(dax, 1);
        dax.ConnectDaxStreamsForRadio(new Radio { Version = FlexVersion.Parse("1.4.0.0") });   // no DAX before 2.0
        // With such a radio the mic stays NotConnected.
        Assert.Equal(StreamStateEnum.NotConnected, mic.StreamState);

        var radio = ConnectedRadio(dax);
        // With a connected radio the mic is Ready at once, while RX channel 1 waits for a slice to
        // feed it.
        Assert.Equal(StreamStateEnum.Ready, mic.StreamState);
        Assert.Equal(StreamStateEnum.NoSlice, rx.StreamState);

        // Disconnecting the radio, with no call on DaxViewModel, is enough to bring the streams
        // back to NotConnected.
        radio.Disconnect();
        Assert.Equal(StreamStateEnum.NotConnected, rx.StreamState);
    }

    [Fact]
    public void ARadioChosenAfterADisconnectReachesTheStreams()
    {
        var dax = NewDax();
        var mic = new MICAudioStreamViewModel(dax);
        ConnectedRadio(dax).Disconnect();
        // A disconnect clears DaxViewModel.Radio, and a later ConnectDaxStreamsForRadio sets it
        // afresh.
        Assert.Null(dax.Radio);

        var second = ConnectedRadio(dax);
        Assert.Same(second, dax.Radio);
        Assert.Equal(StreamStateEnum.Ready, mic.StreamState);
    }

    [Fact]
    public void ChannelsFollowTheSlicesAndPanOfTheStationChosenOnTheRadio()
    {
        var dax = NewDax();
        var rx = new AudioStreamViewModel(dax, 2);
        var iq = new IQStreamViewModel(dax, 1);
        // Set only around the connect and cleared straight after, so later tests connect without
        // it. The station's slice on 7.030 is the one RX channel 2 ends up with.
        Environment.SetEnvironmentVariable("STANDIN_RADIO_STATION", "Shack;A 14.074 DIGU 1;B 7.030 CW 2;IQ 1");
        var radio = ConnectedRadio(dax);
        Environment.SetEnvironmentVariable("STANDIN_RADIO_STATION", null);
        // Until the station is bound, its slices feed no channel.
        Assert.Equal(StreamStateEnum.NoSlice, rx.StreamState);

        // as choosing the station in DAX's station list does
        radio.BoundClientID = radio.GuiClients.Single(c => c.Station == "Shack").ClientID;
        // Binding the station's client gives channel 2 its 7.030 MHz slice and makes both channels
        // Ready.
        Assert.Equal(7.030, rx.Slice.Freq);
        Assert.Equal(StreamStateEnum.Ready, rx.StreamState);
        Assert.Equal(StreamStateEnum.Ready, iq.StreamState);

        // the station leaves the radio: its slice no longer feeds the channel
        radio.BoundClientID = "";
        Assert.Equal((null, StreamStateEnum.NoSlice), (rx.Slice, rx.StreamState));
    }

    [Fact]
    public void DriverFailureShowsOnEveryStream()
    {
        var dax = NewDax();
        var streams = new DaxStreamViewModel[] { new TXAudioStreamViewModel(dax), new MICAudioStreamViewModel(dax), new AudioStreamViewModel(dax, 1), new IQStreamViewModel(dax, 1) };
        // No radio is connected, yet setting DriverFailure alone puts every stream type into
        // DriverError.
        dax.DriverFailure = true;
        Assert.All(streams, s => Assert.Equal(StreamStateEnum.DriverError, s.StreamState));
    }

    [Fact]
    public void RxChannelRefusesAStreamWhileNoProgramRecordsItsLine()
    {
        var dax = NewDax();
        var rx = new AudioStreamViewModel(dax, 3);
        var radio = ConnectedRadio(dax);
        // The channel is visible, but the stream the radio offers is not kept: it leaves
        // DAXRXAudioStreamList and the channel holds none.
        Assert.True(rx.IsVisible);

        radio.RequestDAXRXAudioStream(3);
        Assert.Empty(radio.DAXRXAudioStreamList);
        Assert.Null(rx.AudioStream);
    }

    [Fact]
    public void MicRefusesAStreamWhileNoProgramRecordsItsLine()
    {
        var dax = NewDax();
        var mic = new MICAudioStreamViewModel(dax);
        var radio = ConnectedRadio(dax);
        DAXMICAudioStream offered = null;
        // The mic's offered stream is reported through the radio's removal event, so catching it
        // shows a stream was offered and then dropped.
        radio.DAXMICAudioStreamRemoved += s => offered = s;

        radio.RequestDAXMICAudioStream();
        Assert.NotNull(offered);
        Assert.Null(mic.MICAudioStream);
        // Turning the stream down leaves the mic Ready rather than in an error state.
        Assert.Equal(StreamStateEnum.Ready, mic.StreamState);
    }

    [Fact]
    public void TxCapturesFromTheDaxTxDeviceAndFollowsTheRadiosStreamDaxAndMox()
    {
        var dax = NewDax();
        var tx = new TXAudioStreamViewModel(dax);
        var radio = ConnectedRadio(dax);
        // The TX stream is NoData before any TX request.
        Assert.Equal(StreamStateEnum.NoData, tx.StreamState);

        // the radio's TX stream opens the DAX TX capture device, which this machine lacks
        tx.RequestTX();
        // Transmit is set even though capture failed. The failure is recorded in the shared
        // DriverFailure flag.
        Assert.True(tx.Transmit);
        Assert.True(dax.DriverFailure);
        Assert.Equal(StreamStateEnum.DriverError, tx.StreamState);

        // Once the flag is cleared, the stream's own state shows and then follows the radio: DAXOn
        // moves it from Idle to Streaming, and Mox moves it on to Transmitting.
        dax.DriverFailure = false;
        Assert.Equal(StreamStateEnum.Idle, tx.StreamState);
        radio.DAXOn = true;
        Assert.Equal(StreamStateEnum.Streaming, tx.StreamState);
        radio.Mox = true;
        Assert.Equal(StreamStateEnum.Transmitting, tx.StreamState);

        tx.RequestTX();
        // A second request while already transmitting gives Busy. Closing the radio's TX stream
        // then returns the state to NoData.
        Assert.Equal(StreamStateEnum.Busy, tx.StreamState);
        ((DAXTXAudioStream)tx.DaxTxAudioStream).Close();
        Assert.Equal(StreamStateEnum.NoData, tx.StreamState);
    }

    [Fact]
    public void IqChannelNeedsTheBoundStationsPanAndNoSmartLink()
    {
        var dax = NewDax();
        var iq = new IQStreamViewModel(dax, 2);
        // Built by hand rather than through ConnectedRadio, so that the bound client "gui", its
        // GUI client entry and a panadapter on IQ channel 2 all exist before connecting.
        var radio = new Radio { Version = FlexVersion.Parse("3.0.0.0"), BoundClientID = "gui" };
        radio.UpdateGuiClientsList(new List<GUIClient> { new GUIClient(0, "gui", "SmartSDR", "Station", false, true) });
        var pan = new Panadapter { DAXIQChannel = 2 };
        radio.PanadapterList.Add(pan);
        radio.Connect();
        dax.ConnectDaxStreamsForRadio(radio);
        Assert.Equal(StreamStateEnum.Ready, iq.StreamState);

        // The channel needs a pan of the bound client on its own channel number. Binding another
        // client, or moving the pan to channel 1, gives NoPan.
        radio.BoundClientID = "other";
        Assert.Equal(StreamStateEnum.NoPan, iq.StreamState);
        radio.BoundClientID = "gui";
        Assert.Equal(StreamStateEnum.Ready, iq.StreamState);

        pan.DAXIQChannel = 1;
        Assert.Equal(StreamStateEnum.NoPan, iq.StreamState);

        // Swapping in a WAN radio gives SmartLink.
        dax.Radio = new Radio { IsWan = true };
        Assert.Equal(StreamStateEnum.SmartLink, iq.StreamState);
    }

    /// <summary>
    /// Exposes the mic stream's protected rate handling through one call.
    /// </summary>
    private class MicProbe(DaxViewModel dax) : MICAudioStreamViewModel(dax)
    {
        public int StreamRateFor(int radioRate)
        {
            // the line's provider, which the stream opens where the driver is installed
            OutputStream ??= new TagRenderWaveProvider(13, TimeSpan.FromMilliseconds(JitterBufferMs));
            // The provider is made once and reused across calls. ApplyStreamRate sets its
            // StreamSampleRate from the radio's rate.
            ApplyStreamRate(radioRate);
            return OutputStream.StreamSampleRate;
        }
    }

    [Fact]
    public void AudioStreamRateFallsBackToTheLegacyRate()
    {
        var mic = new MicProbe(NewDax());
        // 48000 is kept, while 44100 and 0 both fall back to 24000.
        Assert.Equal(48000, mic.StreamRateFor(48000));
        Assert.Equal(24000, mic.StreamRateFor(44100));
        Assert.Equal(24000, mic.StreamRateFor(0));
    }

    [Fact]
    public void RenderProviderConvertsFloatToClampedInt32()
    {
        var source = new float[19];   // a vector run and a tail
        source[0] = 0.5f;
        source[1] = -1f;
        source[2] = 2f;
        source[18] = -0.25f;
        var pcm = new int[19];

        TagRenderWaveProvider.ConvertFloatToPcm32(source, pcm, source.Length);

        // 0.5 gives 2^30, so full scale is 2^31, and -1 maps exactly to int.MinValue.
        Assert.Equal(1 << 30, pcm[0]);
        Assert.Equal(int.MinValue, pcm[1]);
        // 2 is clamped to int.MaxValue - 127, which is 2^31 - 128, the largest float below 2^31.
        Assert.Equal(int.MaxValue - 127, pcm[2]);
        // -0.25 in the tail gives -2^29, so the scalar tail scales the same way as the vector run.
        Assert.Equal(-(1 << 29), pcm[18]);
    }
}
