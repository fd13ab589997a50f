/*
 * Defines the fixed-layout record the driver writes for timing diagnostics, and the one-byte tag
 * that marks each record as an anomaly or a summary. Sequential layout keeps the fields in
 * declaration order. Reordering, adding or resizing any field changes offsets that the driver's
 * records depend on.
 */
using System.Runtime.InteropServices;

namespace ThinAudioGateway;

/// <summary>
/// One timing-diagnostic record as written by the driver. The layout matches the
/// driver's record, so field order and widths are part of the contract.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DiagRecord
{
    /// <summary>
    /// Kind takes one byte because its enum is byte-backed, and sequential layout then pads up to
    /// LineId's four-byte alignment.
    /// </summary>
    public DiagRecordKind Kind;
    public uint LineId;
    public long WallClockTicks;
    public long OvershootTicks;
    public long DeficitTicks;
    public long DownstreamTicks;
    public long WindowTicks;
    public uint FramesBuffered;
    public uint FramesBufferedMin;
    public uint FramesBufferedMax;
    public uint BufferFrames;
    public uint FramesRead;
    public uint StreamOverflows;
    public uint StreamUnderflows;
    public long WindowFrames;
    public int SampleRate;
    public int WindowCycles;
    public int ShortfallCycles;
    public int NotifyEvents;
    public long DebtFrames;
    public long PeakDebtFrames;
    public long MinDebtFrames;
    public long StarvedFrames;
    public long NetDebtFrames;
    public long PeakNetDebtFrames;
    public long RunFrames;
    public long RunTicks;
    public int Gen0;
    public int Gen1;
    public int Gen2;
    public long GcPauseTicks;
    public int GcGeneration;
    public bool GcConcurrent;
    public long GcLastPauseTicks;
    public uint ProcessorNumber;
    public int ProcessorChanges;
}

/// <summary>
/// The byte backing sets the width of Kind in the record, so changing the underlying type shifts
/// every later field.
/// </summary>
internal enum DiagRecordKind : byte
{
    Anomaly = 0,
    Summary = 1
}
