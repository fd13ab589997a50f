using System.Runtime.InteropServices;

namespace ThinAudioGateway;

/// <summary>
/// The per-line data the driver shares with the host. The layout is shared with the driver.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct CommonDataDesc
{
    /// <summary>
    /// Field order, Pack = 4 and each field's size must match the driver's layout; changing any of
    /// them shifts every later offset in the shared memory.
    /// </summary>
    internal DriverCommonData drv;
    internal HostCommonData host;
}

/// <summary> The part the driver writes </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct DriverCommonData
{
    internal FilterInfo filterInfo;
    internal StreamInfo streamInfo;
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct FilterInfo
{
    [MarshalAs(UnmanagedType.U4)]
    internal FilterFlags flags;
    internal FormatRange formatRange;
    internal WaveFormat defaultFormat;
    internal uint MinBufferMcs;
    /// <summary>
    /// hasStream is one byte and flags four, matching the driver's layout.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    internal bool hasStream;
    internal uint dataOverflows;
    internal uint dataUnderflows;
}

/// <summary> The part the host writes: the stream buffer and the host's position in it </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct HostCommonData
{
    internal nint buffer;
    internal uint devicePos;
    internal uint devicePosBytes;
}
