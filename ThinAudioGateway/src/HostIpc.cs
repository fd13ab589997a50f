/*
 * Declares the interop types shared with the host: notification codes, filter and stream flag
 * sets, and two fixed-layout structs for per-channel volume and stream status. Pack = 4 caps field
 * alignment at four bytes, so the 64-bit fields in StreamInfo may sit on four-byte boundaries.
 */
using System;
using System.Runtime.InteropServices;

namespace ThinAudioGateway;

internal enum HostNotifications : int
{
    None = 0,
    StreamCreation = 1,
    StreamDeletion = 2,
    StreamStateChange = 3,
    VolumeChange = 4
}

[Flags]
internal enum FilterFlags : uint
{
    Capture = 1u,
    StateChanged = 2u,
    WaitingForHost = 4u,
    /// <summary>
    /// All is the OR of the three filter bits, 1 | 2 | 4 = 7.
    /// </summary>
    All = 7u
}

[Flags]
internal enum StreamFlags : uint
{
    Notifications = 1u,
    PacketMode = 2u,
    PositionRegister = 4u,
    All = 0xFu
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
internal unsafe struct VolumeControlState
{
    /// <summary>
    /// Each fixed buffer holds 32 entries stored inline in the struct, with no separate array
    /// allocation.
    /// </summary>
    internal fixed bool channelMutes[32];

    internal fixed int channelLevels[32];
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
internal struct StreamInfo
{
    /// <summary>
    /// U4 keeps the flags four bytes wide in the marshaled layout.
    /// </summary>
    [MarshalAs(UnmanagedType.U4)]
    internal StreamFlags flags;
    internal uint processId;
    internal uint threadId;
    internal WaveFormatExtensible fmt;
    [MarshalAs(UnmanagedType.U4)]
    internal KsState state;
    internal uint bufferFrames;
    internal uint framesBuffered;
    internal ulong framesTransferred;
    internal uint clientPos;
    internal uint dataOverflows;
    internal uint dataUnderflows;
}
