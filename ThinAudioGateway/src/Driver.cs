using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ThinAudioGateway;

/// <summary>
/// The installed audio driver. Its lines are opened as pipes below <see cref="DriverPath"/>.
/// </summary>
public sealed class Driver
{
    /// <summary>
    /// Lazy builds the driver once, even with concurrent callers; an exception thrown while
    /// building is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Driver> s_instance = new(() => new Driver(@"\\.\ThinAudioGateway"));

    // ids of the lines handed to the driver
    private readonly HashSet<uint> _lines = new();

    /// <summary>
    /// The driver, opened once. Throws where the driver is not installed.
    /// </summary>
    public static Driver Instance => s_instance.Value;

    public string DriverPath { get; }

    private Driver(string driverPath)
    {
        // Opened only to check that the driver is present, then closed at once; each request opens
        // its own handle.
        using var handle = Open(driverPath);

        DriverPath = driverPath;
    }

    private static SafeFileHandle Open(string path)
    {
        var handle = NativeMethods.CreateFile(path,
            NativeMethods.AccessMask.GenericRead | NativeMethods.AccessMask.GenericWrite,
            0,
            IntPtr.Zero,
            NativeMethods.CreationDisposition.OpenExisting,
            0,
            IntPtr.Zero);

        if (handle.IsInvalid)
            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

        return handle;
    }

    /// <summary>
    /// Hands <paramref name="line"/> to the driver, which makes its endpoint; once per line id.
    /// </summary>
    public void CreateLine(VirtualLineDesc line)
    {
        lock (_lines)
        {
            // A line id already handed over is skipped, even when the new description differs.
            if (_lines.Contains(line.id))
                return;

            using var handle = Open(DriverPath);
            var req = new NativeMethods.LineReqCreateLine
            {
                ApiVer = Pipe.ApiVersion,
                Line = line
            };

            if (!NativeMethods.DeviceIoControl(handle, WavePciIoControl.CreateLine, ref req, (uint) Marshal.SizeOf(req),
                    nint.Zero, 0, out _, nint.Zero))
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

            // Recorded only after the driver has accepted the line, so a failed request can be
            // retried with the same id.
            _lines.Add(line.id);
        }
    }

    /// <summary>
    /// Opens line <paramref name="lineId"/> with the given minimum buffer length.
    /// </summary>
    public Pipe CreatePipe(uint lineId, TimeSpan minimumBufferLength) => new(this, lineId, minimumBufferLength);
}
