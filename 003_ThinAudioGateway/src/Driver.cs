using System.Runtime.InteropServices;

namespace ThinAudioGateway;

/// <summary>
/// The installed audio driver. Its lines are opened as pipes below <see cref="DriverPath"/>.
/// </summary>
public sealed class Driver
{
    private static readonly Lazy<Driver> s_instance = new(() => new Driver(@"\\.\ThinAudioGateway"));

    /// <summary>
    /// The driver, opened once. Throws where the driver is not installed.
    /// </summary>
    public static Driver Instance => s_instance.Value;

    public string DriverPath { get; }

    private Driver(string driverPath)
    {
        using var handle = NativeMethods.CreateFile(driverPath,
            NativeMethods.AccessMask.GenericRead | NativeMethods.AccessMask.GenericWrite,
            0,
            IntPtr.Zero,
            NativeMethods.CreationDisposition.OpenExisting,
            0,
            IntPtr.Zero);

        if (handle.IsInvalid)
            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

        DriverPath = driverPath;
    }

    /// <summary>
    /// Opens line <paramref name="lineId"/> with the given minimum buffer length.
    /// </summary>
    public Pipe CreatePipe(uint lineId, TimeSpan minimumBufferLength) => new(this, lineId, minimumBufferLength);
}
