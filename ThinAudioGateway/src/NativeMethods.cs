/*
 * Declares the Win32 calls and fixed-layout request records that the gateway uses to drive a
 * kernel audio driver through DeviceIoControl, along with a waitable timer, the current processor
 * number and MMCSS thread registration. WavePciIoControl computes the control codes. Each request
 * struct starts with ApiVer and is passed by ref to one of the DeviceIoControl overloads, which
 * pin it and the output locations before calling the raw kernel32 entry point. The device handle
 * comes from CreateFile with OpenExisting. AvrtHandle ties an MMCSS registration to a SafeHandle,
 * so disposing it reverts the thread's characteristics.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ThinAudioGateway;

/// <summary>
/// IOCTL codes of the driver's line requests (CTL_CODE: FILE_DEVICE_UNKNOWN, METHOD_BUFFERED, FILE_ANY_ACCESS).
/// </summary>
internal static class WavePciIoControl
{
    private const uint DeviceUnknown = 0x22;

    /// <summary>
    /// Function codes from 0x800 upward are the range Windows leaves to vendors, and the zero
    /// method and access bits mean METHOD_BUFFERED and FILE_ANY_ACCESS. For example, Code(0x800) =
    /// 0x220000 | 0x2000 = 0x222000.
    /// </summary>
    private static uint Code(uint function) => (DeviceUnknown << 16) | (function << 2);

    internal static readonly uint GetLineCommonDataAddress = Code(0x800);
    internal static readonly uint SetLineFormatRange = Code(0x801);
    internal static readonly uint SetLineDefaultFormat = Code(0x802);
    internal static readonly uint SetLineMinimumBufferSize = Code(0x803);
    internal static readonly uint NotifyIo = Code(0x804);
    internal static readonly uint SetLineNotification = Code(0x805);
    internal static readonly uint CreateLine = Code(0x806);
}

internal static unsafe class NativeMethods
{
    [Flags]
    internal enum AccessMask : uint
    {
        GenericWrite = 0x40000000,
        GenericRead = 0x80000000
    }

    internal enum CreationDisposition : uint
    {
        OpenExisting = 3
    }

    [Flags]
    internal enum CreateWaitableTimerFlags : uint
    {
        CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 0x2
    }

    [Flags]
    internal enum TimerAccessMask : uint
    {
        TIMER_ALL_ACCESS = 0x1F0003
    }

    // Line requests: each begins with the version of the request structures
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct LineReqGetCommonDataAddress
    {
        internal uint ApiVer;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct LineReqSetFormatRange
    {
        internal uint ApiVer;
        internal FormatRange Range;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct LineReqSetDefaultFormat
    {
        internal uint ApiVer;
        /// <summary>
        /// With Pack = 4, WaveFormat takes 16 bytes: its three ushorts end at offset 10 and
        /// channelConfig is aligned to 12. The whole request is therefore 20 bytes.
        /// </summary>
        internal WaveFormat Format;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct LineReqSetMinimumBufferLength
    {
        internal uint ApiVer;
        internal uint Mcs;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct LineReqNotifyDriver
    {
        internal uint ApiVer;
        internal uint Code;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct LineReqSetNotificationEvent
    {
        internal uint ApiVer;
        /// <summary>
        /// With Pack = 4, a 64-bit process puts this 8-byte handle at offset 4, so the request is
        /// 12 bytes rather than 16.
        /// </summary>
        internal IntPtr Event;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    internal struct LineReqCreateLine
    {
        internal uint ApiVer;
        internal VirtualLineDesc Line;
    }

    /// <summary> An MMCSS registration, reverted when released </summary>
    internal sealed class AvrtHandle() : SafeHandleZeroOrMinusOneIsInvalid(true)
    {
        /// <summary>
        /// AvSetMmThreadCharacteristics returns zero on failure, and the base class treats zero as
        /// invalid, so a failed registration is never reverted. The revert result becomes the
        /// release result.
        /// </summary>
        protected override bool ReleaseHandle() => AvRevertMmThreadCharacteristics(handle);
    }

    /// <summary>
    /// On failure this returns an invalid SafeFileHandle, and Marshal.GetLastWin32Error holds the
    /// reason.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
    internal static extern SafeFileHandle CreateFile(string fileName, AccessMask desiredAccess, uint shareMode,
        IntPtr securityAttributes, CreationDisposition creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

    /// <summary>
    /// The buffers are raw pointers, so they must stay pinned for the whole call; the generic
    /// overloads below do that with fixed.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, void* inBuffer, uint inBufferSize,
        void* outBuffer, uint outBufferSize, uint* bytesReturned, nint overlapped);

    /// <summary>
    /// The output buffer is the caller's own pointer variable, so the bytes the driver returns are
    /// written straight into that CommonDataDesc* value. bytesReturned tells how many bytes
    /// arrived.
    /// </summary>
    internal static bool DeviceIoControl<T>(SafeFileHandle device, uint ioControlCode, ref T inBuffer, uint inBufferSize,
        ref CommonDataDesc* outBuffer, uint outBufferSize, out uint bytesReturned, nint overlapped) where T : unmanaged
    {
        // All three locations stay pinned only until the call returns, which is enough because
        // overlapped I/O is not used with these locals.
        fixed (T* inPtr = &inBuffer)
        fixed (CommonDataDesc** outPtr = &outBuffer)
        fixed (uint* returnedPtr = &bytesReturned)
            return DeviceIoControl(device, ioControlCode, inPtr, inBufferSize, outPtr, outBufferSize, returnedPtr, overlapped);
    }

    // Without OVERLAPPED, Windows needs somewhere to write the byte count: a local when the caller passes none
    internal static bool DeviceIoControl<T>(SafeFileHandle device, uint ioControlCode, ref T inBuffer, uint inBufferSize,
        nint outBuffer, uint outBufferSize, nint bytesReturned, nint overlapped) where T : unmanaged
    {
        uint returned;
        fixed (T* inPtr = &inBuffer)
            return DeviceIoControl(device, ioControlCode, inPtr, inBufferSize, (void*) outBuffer, outBufferSize,
                bytesReturned == 0 ? &returned : (uint*) bytesReturned, overlapped);
    }

    // The line description holds strings, so it is marshalled rather than pinned
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, ref LineReqCreateLine inBuffer,
        uint inBufferSize, nint outBuffer, uint outBufferSize, out uint bytesReturned, nint overlapped);

    /// <summary>
    /// A failed call gives an invalid SafeWaitHandle, for example when the high-resolution flag is
    /// refused, so callers should check IsInvalid.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeWaitHandle CreateWaitableTimerExW(IntPtr timerAttributes, string? timerName,
        CreateWaitableTimerFlags flags, TimerAccessMask desiredAccess);

    /// <summary>
    /// dueTime is in 100-ns units, and a negative value is relative to now: -10_000 fires 1 ms from
    /// now. period is in milliseconds, and 0 fires once.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool SetWaitableTimerEx(SafeWaitHandle timer, in long dueTime, int period,
        nint completionRoutine, nint completionRoutineArg, nint wakeContext, uint tolerableDelay);

    /// <summary>
    /// The value is only a snapshot, since the scheduler can move the thread right after the call.
    /// </summary>
    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentProcessorNumber();

    /// <summary>
    /// taskIndex is passed as 0 on the first call and receives the task's index. On failure the
    /// returned handle is invalid.
    /// </summary>
    [DllImport("avrt.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern AvrtHandle AvSetMmThreadCharacteristicsA(string taskName, ref int taskIndex);

    /// <summary>
    /// This is private because AvrtHandle.ReleaseHandle is its only caller.
    /// </summary>
    [DllImport("avrt.dll", SetLastError = true)]
    private static extern bool AvRevertMmThreadCharacteristics(IntPtr avrtHandle);
}
