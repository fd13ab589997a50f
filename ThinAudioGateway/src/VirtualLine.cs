/*
 * Describes a virtual audio line for interop: its id, capture direction, endpoint type, and two
 * names held in fixed-width Unicode fields.
 */
using System.Runtime.InteropServices;

namespace ThinAudioGateway;

public enum VirtualLineType : int
{
    None = 0,
    Microphone = 1,
    LineConnector = 2,
    Speaker = 3,
    Headphones = 4,
    SPDIF = 5
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
public struct VirtualLineDesc
{
    public uint id;
    /// <summary>
    /// U1 marshals capture as one byte instead of the four-byte default for bool.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public bool capture;
    [MarshalAs(UnmanagedType.U4)]
    public VirtualLineType type;
    /// <summary>
    /// ByValTStr stores the name inline in 64 characters, and a longer string is cut so the null
    /// terminator fits.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string KsName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string EpName;
}
