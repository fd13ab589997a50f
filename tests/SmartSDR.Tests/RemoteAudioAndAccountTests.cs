extern alias sdr;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Auth0.Core.Exceptions;
using Concentus;
using Concentus.Enums;
using Flex.Smoothlake.FlexLib;
using sdr::SmartSDR.ViewModels;
using Xunit;

namespace SmartSDR.Tests;

// SmartSDR's remote audio and the SmartLink account, on the stand-in radio, through paths that touch no WPF type
public class RemoteAudioAndAccountTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    // 10 ms of a 600 Hz tone at 24 kHz, the same on both channels, starting at frame number n
    private static float[] Tone(int n) =>
        Enumerable.Range(n * 240, 240).SelectMany(i => Enumerable.Repeat(0.5f * MathF.Sin(2 * MathF.PI * 600 * i / 24000), 2)).ToArray();

    private static byte[] Bytes(float[] samples)
    {
        var bytes = new byte[samples.Length * sizeof(float)];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    private static double Rms(byte[] bytes, int from)
    {
        var samples = new float[bytes.Length / sizeof(float)];
        Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
        return Math.Sqrt(samples.Skip(from).Average(s => (double)s * s));
    }

    [Fact]
    public void RemoteRxDecodesTheRadiosOpusPacketsAndPlaysThemAtRxGain()
    {
        var radio = new Radio();
        RXRemoteAudioStream stream = null;
        radio.RXRemoteAudioStreamAdded += s => stream = s;
        radio.RequestRXRemoteAudioStream();   // what switching Remote RX on asks of the radio
        // what the view model plays once the stream comes (its PC audio devices need Windows)
        var rx = new OpusRxWaveProvider(stream) { RXGain = 50 };

        var encoder = OpusCodecFactory.CreateEncoder(24000, 2, OpusApplication.OPUS_APPLICATION_AUDIO);
        // 1275 bytes is the largest Opus packet.
        var packet = new byte[1275];
        for (int n = 0; n < 20; n++)
        {
            int length = encoder.Encode(Tone(n), 240, packet, packet.Length);
            SdrJobTests.Call(stream, "ReceivePacket", packet[..length]);
        }

        // 20 packets of 240 frames, 2 channels and 4 bytes each make 38400 bytes.
        var played = new byte[20 * 240 * 2 * sizeof(float)];
        Assert.Equal(played.Length, rx.Read(played, 0, played.Length));
        // The tone's RMS is 0.5/√2, and half of that is about 0.177, allowed within ±10%. Skipping
        // 10 * 480 floats drops the first 100 ms.
        Assert.InRange(Rms(played, 10 * 480), 0.9 * 0.25 / Math.Sqrt(2), 1.1 * 0.25 / Math.Sqrt(2));   // half the tone's level, past the codec's start
        // Read still fills the whole buffer, with zeros.
        rx.Read(played, 0, played.Length);   // no packet waits: silence
        Assert.Equal(0, Rms(played, 0));
    }

    [Fact]
    public void RemoteTxSendsTheCapturedAudioAsOneOpusPacketEach10Ms()
    {
        var radio = new Radio();
        TXRemoteAudioStream stream = null;
        radio.TXRemoteAudioStreamAdded += s => stream = s;
        radio.RequestTXRemoteAudioStream();   // what switching Remote TX on asks of the radio
        var tx = new OpusTxEncoder(stream);

        // 25 ms in two captures; the first buffer holds more than was recorded
        byte[] captured = Bytes(Tone(0).Concat(Tone(1)).Concat(Tone(2)[..240]).ToArray());
        // Only the first 4000 bytes count, which is 500 frames. The remaining 800 bytes are
        // another 200 frames.
        tx.AddSamples(captured, 4000);
        tx.AddSamples(captured[4000..], captured.Length - 4000);

        // 600 frames make two 240-frame packets, and the last 120 frames wait for more.
        Assert.Equal(2L, typeof(TXRemoteAudioStream).GetField("_packetsSent", Private).GetValue(stream));
        var sent = (byte[])typeof(TXRemoteAudioStream).GetField("_lastPacket", Private).GetValue(stream);
        // 2880 is the largest frame per channel at 24 kHz (120 ms), and the buffer holds that for
        // 2 channels.
        Assert.Equal(240, OpusCodecFactory.CreateDecoder(24000, 2).Decode(sent, new float[5760], 2880));
    }

    [Fact]
    public async Task SignUpComparesThePasswordsBeforeAskingTheServiceWhichSignsNobodyUp()
    {
        // the login view model without its constructor, whose message brush needs WPF
        var login = (Auth0LoginViewModel)RuntimeHelpers.GetUninitializedObject(typeof(Auth0LoginViewModel));
        // The auto-property's backing field is set by reflection because the constructor is
        // skipped.
        typeof(Auth0LoginViewModel).GetField("<Auth0Client>k__BackingField", Private).SetValue(login, new sdr::SmartSDR.Auth0Client("auth.example", "client"));

        await login.Signup("op@example.com", "secret1", "secret2");
        // Mismatched passwords only set the message and never reach the service.
        Assert.Equal("Passwords do not match", login.SignupErrorMessage);
        // Matching passwords go to the service, which refuses the sign-up with an exception.
        await Assert.ThrowsAsync<ErrorApiException>(() => login.Signup("op@example.com", "secret1", "secret1"));
        login.UpdateLoggedInState();
        Assert.False(login.IsUserLoggedIn);

        login.ClearErrorFieldsCommand.Execute(null);
        Assert.Equal("", login.SignupErrorMessage);
    }
}
