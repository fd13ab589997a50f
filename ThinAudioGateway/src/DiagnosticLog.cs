using System.Diagnostics;
using System.Runtime;

namespace ThinAudioGateway;

/// <summary>
/// Timing diagnostics of the pipes, written as lines of text to the file that the
/// THINAUDIOGATEWAY_DIAG environment variable names. Without it, nothing is written.
/// </summary>
internal static class DiagnosticLog
{
    private static readonly object s_lock = new();
    /// <summary>
    /// Read once, when the class is first used; setting the variable later does not turn logging
    /// on.
    /// </summary>
    private static readonly string? s_path = Environment.GetEnvironmentVariable("THINAUDIOGATEWAY_DIAG");

    public static bool IsEnabled => !string.IsNullOrEmpty(s_path);

    public static void Log(string message)
    {
        if (!IsEnabled)
            return;

        // Pipes log from their own threads; the lock keeps lines from different pipes from
        // interleaving in the file.
        lock (s_lock)
            File.AppendAllText(s_path!, $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
    }

    public static void LogEnvironment()
    {
        Log($"os={Environment.OSVersion} processors={Environment.ProcessorCount} serverGC={GCSettings.IsServerGC} " +
            $"latencyMode={GCSettings.LatencyMode} stopwatchFrequency={Stopwatch.Frequency} " +
            $"highResolution={Stopwatch.IsHighResolution}");
    }

    public static void Record(in DiagRecord record)
    {
        if (!IsEnabled)
            return;

        // Boxed once, so every field is read from the same copy; each public field becomes one
        // name=value pair.
        object boxed = record;
        Log(string.Join(' ', typeof(DiagRecord).GetFields().Select(f => $"{f.Name}={f.GetValue(boxed)}")));
    }
}
