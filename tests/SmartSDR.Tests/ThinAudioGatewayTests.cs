/*
 * Checks the gateway's stream format in two ways: its frame and byte arithmetic at 48 kHz stereo
 * 32-bit, and that its struct marshals to the Windows WAVEFORMATEXTENSIBLE layout.
 */
using System.Runtime.InteropServices;
using ThinAudioGateway;
using Xunit;

namespace SmartSDR.Tests;

public class ThinAudioGatewayTests
{
    [Fact]
    public void StreamFormatConvertsTimeToFramesAndFramesToBytes()
    {
        var format = new WaveFormatExtensible { samplesPerSec = 48_000, channels = 2, bitsPerSample = 32, blockAlign = 8 };

        // The event loop's cycle: half of a 50 ms minimum buffer
        Assert.Equal(1200u, format.UsecToFrames(25_000));
        Assert.Equal(8, format.FrameSize);
        Assert.Equal(9600u, format.FramesToBytes(1200));
        // 10 µs is 0.48 of a frame at 48 kHz, so the conversion rounds down to zero.
        Assert.Equal(0u, format.UsecToFrames(10));
    }

    [Fact]
    public void StreamFormatHasTheWindowsExtensibleLayout()
    {
        // The 18-byte WAVEFORMATEX header and a 2-byte samples field put channelMask at 20, and
        // the 16-byte subformat GUID after it ends at 40.
        Assert.Equal(40, Marshal.SizeOf<WaveFormatExtensible>());
        Assert.Equal(20, (int) Marshal.OffsetOf<WaveFormatExtensible>(nameof(WaveFormatExtensible.channelMask)));
        Assert.Equal(24, (int) Marshal.OffsetOf<WaveFormatExtensible>(nameof(WaveFormatExtensible.subFormat)));
    }
}
