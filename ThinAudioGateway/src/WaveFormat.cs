using System.Runtime.InteropServices;

namespace ThinAudioGateway;

/// <summary>
/// The format a line advertises as its default. The layout is shared with the driver.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct WaveFormat
{
    /// <summary>
    /// With Pack = 4, two padding bytes come before channelConfig, putting it at offset 12 and
    /// making the struct 16 bytes.
    /// </summary>
    public uint samplingRate;
    public ushort bitsPerSample;
    public ushort numChannels;
    public ushort bytesPerContainer;
    public uint channelConfig;
}

/// <summary>
/// The range of formats a line accepts. The layout is shared with the driver.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct FormatRange
{
    public uint MinSamplingRate;
    public uint MaxSamplingRate;
    public ushort MinBitsPerSample;
    public ushort MaxBitsPerSample;
    public ushort MinNumChannels;
    public ushort MaxNumChannels;
    public ushort MinBytesPerContainer;
    public ushort MaxBytesPerContainer;
}

/// <summary>
/// The format of the stream a client opened on a line: the Windows WAVEFORMATEXTENSIBLE layout.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct WaveFormatExtensible
{
    /// <summary>
    /// Pack = 1 keeps the Windows field offsets with no padding: 40 bytes in all, with subFormat at
    /// offset 24.
    /// </summary>
    public ushort formatTag;
    public ushort channels;
    public uint samplesPerSec;
    public uint avgBytesPerSec;
    public ushort blockAlign;
    public ushort bitsPerSample;
    public ushort extraSize;
    public ushort validBitsPerSample;
    public uint channelMask;
    public Guid subFormat;

    public uint SampleRate => samplesPerSec;

    /// <summary> Bytes of one frame (one sample of every channel) </summary>
    public int FrameSize => blockAlign;

    /// <summary>
    /// Truncates toward zero. For example, 10,000 µs at 48,000 Hz gives 480 frames, and 20 µs gives
    /// 0.
    /// </summary>
    public uint UsecToFrames(double usec) => (uint) (usec * samplesPerSec / 1_000_000.0);

    /// <summary>
    /// This is uint arithmetic. For example, 480 frames with a blockAlign of 8 give 3,840 bytes. An
    /// overflow wraps unless checked arithmetic is on.
    /// </summary>
    public uint FramesToBytes(uint frames) => frames * blockAlign;

    public override string ToString() => $"{samplesPerSec}Hz/{bitsPerSample}bit/{channels}ch";
}
