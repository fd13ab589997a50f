using System.Diagnostics;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.Win32.SafeHandles;

namespace ThinAudioGateway;

/// <summary>
/// One open line of the driver. A background thread serves the driver's notifications; on a running
/// render line it instead free-runs on a paced cycle, reading frames out of the shared ring and
/// raising DataAvailable. Capture lines are filled from the caller's thread by AddSamples.
/// </summary>
public sealed class Pipe: IDisposable
{
    // Data management parameters
    // Each cycle repays 1/DeficitRecoveryRate of the accumulated deficit; the deficit
    // itself is capped at MaxDeficitCycles loop intervals
    private const int DeficitRecoveryRate = 20;
    /// <summary>
    /// Example: with a 10 ms loop interval the deficit is capped at 120 ms, and a 2 ms deficit
    /// pulls the next cycle target in by 0.1 ms.
    /// </summary>
    private const int MaxDeficitCycles = 12;

    // MMCSS task class the event loop registers under
    private const string ProAudioThreadClass = "Pro Audio";

    // What counts as an anomalous cycle worth a diagnostic record: overshoot of the
    // cycle target, the measured downstream cost, and a GC pause.
    // Diagnostic-only — nothing acts on these thresholds
    private const double AnomalyOvershootMs = 2.0;
    private const double AnomalyDownstreamMs = 4.0;
    private const double AnomalyGcPauseMs = 1.0;

    // Aggregate summary cadence while running — frequent, but not per-cycle
    private const int SummaryIntervalMs = 1000;

    // Emit a diagnostic trace every Nth waitable-timer failure rather than every
    // occurrence — a persistent failure would otherwise flood the trace
    // once per cycle
    private const long TimerFailureTraceInterval = 1000;

    // Version of the line request structures sent to the driver
    internal const uint ApiVersion = 5;

    // GC latency mode is process-wide state: when multiple pipes are running
    // concurrently, the last one to stop must not undo what the others are still
    // using. Reference-count by how many pipes are currently running, restore the
    // previous mode only when the count returns to zero
    private static readonly object s_gcLatencyLock = new();
    private static int s_runningPipeCount;
    private static GCLatencyMode s_previousLatencyMode;

    /// <summary>
    /// 0 until the first event loop starts; Interlocked.Exchange lets exactly one loop per process
    /// log the environment.
    /// </summary>
    private static int s_environmentLogged;


    // Common global data (WDM section only, since that's all we really need)
    private unsafe volatile CommonDataDesc* _commonDataDesc;

    // Cross-threaded operations and locking
    private readonly Thread _eventLoop;
    /// <summary>
    /// Cancelled by Cancel and Dispose; the event loop checks it once per cycle or wait.
    /// </summary>
    private readonly CancellationTokenSource _threadCancellationTokenSource = new();
    /// <summary>
    /// Timeout for waiting on the driver's notification while not free-running, so a cancel is seen
    /// within about 50 ms.
    /// </summary>
    private readonly TimeSpan _defaultLoopInterval = TimeSpan.FromMilliseconds(50);

    internal unsafe Pipe(Driver driver, uint lineId, TimeSpan minimumBufferLength)
    {
        _lineId = lineId;

        // Open handle to driver instance
        _pipeHandle = NativeMethods.CreateFile($"{driver.DriverPath}\\lines\\{lineId}",
            NativeMethods.AccessMask.GenericRead | NativeMethods.AccessMask.GenericWrite,
            0,
            IntPtr.Zero,
            NativeMethods.CreationDisposition.OpenExisting,
            0,
            IntPtr.Zero);

        if (_pipeHandle.IsInvalid)
            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

        // Shared high-resolution wait object. Owned here (not disposed per-call)
        // so its 10 ms fallback timer can keep firing if the event is signaled early
        _waitTimerHandle = NativeMethods.CreateWaitableTimerExW(IntPtr.Zero, null,
            NativeMethods.CreateWaitableTimerFlags.CREATE_WAITABLE_TIMER_HIGH_RESOLUTION,
            NativeMethods.TimerAccessMask.TIMER_ALL_ACCESS);
        if (_waitTimerHandle.IsInvalid)
        {
            _waitTimerHandle.Dispose();
            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        _waitTimer = new ManualResetEvent(false);
        // nosemgrep: [csharp.dispose-le-sic.disposables.usage.disposables-dispose-le-sic]
        // NOTE: Transferring the ownership from the newly instantiated ManualResetEvent to
        // the encapsulated waitable timer handle and disposing the new one. This prevents
        // the native resource leaks in Microsoft's handling, but is a "hack" nonetheless.
        _waitTimer.SafeWaitHandle.Dispose();
        // From here _waitTimer owns the timer handle, so disposing _waitTimer closes it;
        // _waitTimerHandle is the same object.
        _waitTimer.SafeWaitHandle = _waitTimerHandle;

        // Ask for the pointer to common data
        var getCommonDataDesc = new NativeMethods.LineReqGetCommonDataAddress
        {
            ApiVer = ApiVersion
        };

        // The driver answers with the address of this line's shared data, written straight into
        // _commonDataDesc; every property below reads through it.
        if (!NativeMethods.DeviceIoControl(
                _pipeHandle,
                WavePciIoControl.GetLineCommonDataAddress,
                ref getCommonDataDesc,
                (uint) Marshal.SizeOf(getCommonDataDesc),
                ref _commonDataDesc,
                (uint) sizeof(CommonDataDesc*),
                out var bytesReturned,
                nint.Zero))
            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

        // Ensure sizes are the same
        if (Marshal.SizeOf(typeof(nint)) != bytesReturned)
            throw new Exception("Returned common data structure is incorrect size");

        // Must follow the address request: the setter compares against the driver's current value,
        // read through _commonDataDesc, and only sends a request when it differs.
        MinimumBufferLength = minimumBufferLength;

        // Spin up IO thread
        _eventLoop = new Thread(() => EventLoop((long) (MinimumBufferLength.TotalSeconds / 2.0 * Stopwatch.Frequency)))
        {
            // Background, so a pipe thread never keeps the process alive.
            IsBackground = true,
            Name = $"Pipe#{_lineId}"
        };
        // The loop interval is half the minimum buffer length as read back from the driver's
        // shared data, in Stopwatch ticks: 20 ms gives 10 ms, or 100,000 ticks at a 10 MHz
        // Stopwatch.
        _eventLoop.Start();
    }


    // Local state for class
    private readonly uint _lineId;
    private readonly SafeFileHandle _pipeHandle;
    /// <summary>
    /// Sent after every move of the host position, so the driver sees devicePos and devicePosBytes
    /// updated.
    /// </summary>
    private const uint COMMON_DATA_UPDATED = 0x20000001;
    /// <summary>
    /// How long Dispose waits for the event loop to end before leaving its resources alone.
    /// </summary>
    private const int JoinTimeoutMs = 3000;

    public unsafe bool IsCapture => _commonDataDesc->drv.filterInfo.flags.HasFlag(FilterFlags.Capture);

    public string Direction => IsCapture ? "capture" : "render";

    public unsafe FormatRange FormatRange
    {
        // Set sends a request to the driver; get reads the driver's shared copy, not the value
        // last set.
        get => _commonDataDesc->drv.filterInfo.formatRange;
        set
        {
            var req = new NativeMethods.LineReqSetFormatRange
            {
                ApiVer = ApiVersion,
                Range = value
            };

            if (!NativeMethods.DeviceIoControl(
                    _pipeHandle,
                    WavePciIoControl.SetLineFormatRange,
                    ref req,
                    (uint) Marshal.SizeOf(req),
                    nint.Zero,
                    0,
                    nint.Zero,
                    nint.Zero))
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }
    }

    public unsafe WaveFormat DefaultFormat
    {
        get => _commonDataDesc->drv.filterInfo.defaultFormat;
        set
        {
            var req = new NativeMethods.LineReqSetDefaultFormat
            {
                ApiVer = ApiVersion,
                Format = value
            };

            if (!NativeMethods.DeviceIoControl(
                    _pipeHandle,
                    WavePciIoControl.SetLineDefaultFormat,
                    ref req,
                    (uint) Marshal.SizeOf(req),
                    nint.Zero,
                    0,
                    nint.Zero,
                    nint.Zero))
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }
    }

    public unsafe TimeSpan MinimumBufferLength
    {
        get => TimeSpan.FromMicroseconds(_commonDataDesc->drv.filterInfo.MinBufferMcs);
        private set
        {
            if (value == MinimumBufferLength)
                return;

            // Whole microseconds: 20 ms is sent as 20,000; the value must fit a uint, about 71
            // minutes.
            var req = new NativeMethods.LineReqSetMinimumBufferLength
            {
                ApiVer = ApiVersion,
                Mcs = (uint) value.TotalMicroseconds
            };

            if (!NativeMethods.DeviceIoControl(
                    _pipeHandle,
                    WavePciIoControl.SetLineMinimumBufferSize,
                    ref req,
                    (uint) Marshal.SizeOf(req),
                    nint.Zero,
                    0,
                    nint.Zero,
                    nint.Zero))
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }
    }

    private unsafe bool HasStream => _commonDataDesc->drv.filterInfo.hasStream;

    private unsafe bool IsWaitingForHost => _commonDataDesc->drv.filterInfo.flags.HasFlag(FilterFlags.WaitingForHost);

    /// <summary>
    /// Raised on the event loop thread with the new presence.
    /// </summary>
    public event EventHandler<bool>?   StreamPresenceChanged;

    private void OnStreamPresenceChanged()
    {
        StreamPresenceChanged?.Invoke(this, HasStream);
    }

    /// <summary>
    /// State, counters and flags are read with Volatile because the driver updates them while this
    /// thread runs.
    /// </summary>
    public unsafe KsState State => (KsState) Volatile.Read(ref Unsafe.As<KsState, uint>(ref _commonDataDesc->drv.streamInfo.state));

    public unsafe WaveFormatExtensible Format => _commonDataDesc->drv.streamInfo.fmt;

    public event EventHandler<KsState>? StreamStateChanged;

    private void OnStateChanged(KsState oldState)
    {
        StreamStateChanged?.Invoke(this, oldState);
    }

    /// <summary>
    /// Address of the host position in the ring: with 4-byte frames, position 100 is 400 bytes past
    /// buffer. The byte offset must fit an int.
    /// </summary>
    private unsafe nint DevicePosPointer => _commonDataDesc->host.buffer + (int)(_commonDataDesc->host.devicePos * Format.FrameSize);

    private unsafe uint BufferFrames => Volatile.Read(ref _commonDataDesc->drv.streamInfo.bufferFrames);

    private unsafe uint FramesBuffered => Volatile.Read(ref _commonDataDesc->drv.streamInfo.framesBuffered);

    private unsafe StreamFlags StreamFlagsValue => (StreamFlags) Volatile.Read(ref Unsafe.As<StreamFlags, uint>(ref _commonDataDesc->drv.streamInfo.flags));

    public unsafe uint StreamOverflows => Volatile.Read(ref _commonDataDesc->drv.streamInfo.dataOverflows);

    public unsafe uint StreamUnderflows => Volatile.Read(ref _commonDataDesc->drv.streamInfo.dataUnderflows);

    public unsafe uint FilterOverflows => Volatile.Read(ref _commonDataDesc->drv.filterInfo.dataOverflows);

    public unsafe uint FilterUnderflows => Volatile.Read(ref _commonDataDesc->drv.filterInfo.dataUnderflows);

    /// <summary>
    /// Only the host writes devicePos; it stays within 0 to BufferFrames - 1, and devicePosBytes is
    /// kept in step.
    /// </summary>
    private unsafe uint DevicePos
    {
        get => _commonDataDesc->host.devicePos;
        set => _commonDataDesc->host.devicePos = value;
    }

    private unsafe uint DevicePosBytes
    {
        set => _commonDataDesc->host.devicePosBytes = value;
    }

    private long _cycleStart;

    private uint _lastLoggedOverflows;
    private uint _lastLoggedUnderflows;
    private StreamFlags _lastLoggedStreamFlags;
    private long _lastDiagTimestamp;

    // Waitable timer for high-precision wait. The handle is owned here (created once,
    // disposed on Dispose) rather than created and disposed per-call, so its 10 ms
    // fallback timer can keep firing even if the event is signaled early
    private readonly Microsoft.Win32.SafeHandles.SafeWaitHandle _waitTimerHandle;
    private readonly ManualResetEvent _waitTimer;

    // SetWaitableTimerEx / wait failures are otherwise invisible.
    // Counted, not traced per occurrence, so a persistent failure can't flood the
    // trace once per pacing cycle
    private long _timerTimeoutCount;
    private long _timerSetFailureCount;

    /// <summary>
    /// Sends a code to the driver: 0 answers a notification, and COMMON_DATA_UPDATED follows a
    /// position change. A failure throws, which inside the event loop ends the loop.
    /// </summary>
    private unsafe void Notify(uint result)
    {
        var req = new NativeMethods.LineReqNotifyDriver
        {
            ApiVer = ApiVersion, Code = result
        };

        if (!NativeMethods.DeviceIoControl(
                _pipeHandle,
                WavePciIoControl.NotifyIo,
                ref req,
                (uint) Marshal.SizeOf(req),
                nint.Zero,
                0,
                nint.Zero,
                nint.Zero))
            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
    }

    /// <summary>
    /// Switches the process to SustainedLowLatency GC while audio is actively paced.
    ///
    /// LatencyMode is process-wide state, so a pipe that moved it would silently relax
    /// GC for every other pipe on a multi-line host. It's ref-counted across threads
    /// instead: the first running pipe snapshots and switches in, the last one to
    /// stop/exit restores the recorded pre-running value
    /// </summary>
    private static void UpdateGcLatencyMode(KsState oldState, KsState newState)
    {
        // Only moves into and out of Run count, so each must be reported exactly once or the count
        // drifts; moves that neither enter nor leave Run change nothing.
        if (oldState != KsState.Run && newState == KsState.Run)
        {
            lock (s_gcLatencyLock)
            {
                if (++s_runningPipeCount == 1)
                {
                    s_previousLatencyMode = GCSettings.LatencyMode;
                    GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
                }
            }
        }
        else if (oldState == KsState.Run && newState != KsState.Run)
        {
            lock (s_gcLatencyLock)
            {
                if (--s_runningPipeCount == 0)
                    GCSettings.LatencyMode = s_previousLatencyMode;
            }
        }
    }

    // Event-loop-local high-resolution wait, using the shared _waitTimerHandle / _waitTimer
    private void HighPrecisionWait(long targetTimestamp)
    {
        var now = Stopwatch.GetTimestamp();
        var waitTicks = targetTimestamp - now;

        if (waitTicks <= 0)
            return;

        // Relative due time in negative 100 ns units: at a 10 MHz Stopwatch, 2 ms is 20,000 ticks,
        // sent as -20,000.
        var waitTime = -(waitTicks * 10_000_000 / Stopwatch.Frequency);

        if (NativeMethods.SetWaitableTimerEx(_waitTimerHandle, in waitTime, 0, nint.Zero, nint.Zero, nint.Zero, 0))
        {
            // Wait for 10ms past the predicted wait time for passive fallback
            var fallbackWaitTime = TimeSpan.FromTicks(-waitTime) + TimeSpan.FromMilliseconds(10);

            if (!_waitTimer.WaitOne(fallbackWaitTime))
            {
                // Timeout = 10 ms late, final spin loop will hopefully catch up. Rate-limited:
                // on a pathological system this would otherwise fire once per cycle
                var count = ++_timerTimeoutCount;
                // Traced on the 1st, 1001st, 2001st failure and so on.
                if (count % TimerFailureTraceInterval == 1)
                {
                    var message = $"Line #{_lineId}: waitable timer wait timed out " +
                                  $"({_timerTimeoutCount} so far) — pacing cycle ran late";
                    Trace.WriteLine(message);
                    DiagnosticLog.Log(message);
                }
            }
        }
        else
        {
            // Capture the error before anything else can overwrite it
            var error = Marshal.GetLastWin32Error();

            // The fallback still waits the full time, at the system timer's coarser granularity.
            Thread.Sleep(TimeSpan.FromTicks(-waitTime));

            // Rate-limited for the same reason as the timeout above
            var count = ++_timerSetFailureCount;
            if (count % TimerFailureTraceInterval == 1)
            {
                var message = $"Line #{_lineId}: SetWaitableTimerEx failed (0x{error:X8}, {_timerSetFailureCount} so far) — fell back to Thread.Sleep, " +
                              $"pacing granularity degraded to the system timer";
                Trace.WriteLine(message);
                DiagnosticLog.Log(message);
            }
        }
    }


    /// <summary>
    /// The caller must keep frames within BufferFrames - DevicePos, so the span never runs past the
    /// end of the ring.
    /// </summary>
    private unsafe ReadOnlySpan<byte> GetDeviceSpan(uint frames)
    {
        return new ReadOnlySpan<byte>(DevicePosPointer.ToPointer(), (int) (frames * Format.FrameSize));
    }


    private void EventLoop(long loopIntervalTicks)
    {
        // Cap on the accumulated deficit: MaxDeficitCycles loop intervals
        long CalculateOvershootCap() => loopIntervalTicks * MaxDeficitCycles;

        // 0.5 ms; the last stretch before each cycle target is spun out rather than slept
        var readyEpsilon = Stopwatch.Frequency / 2_000;
        // Stream flags and xrun counters are sampled at most every 5 seconds.
        var diagInterval = Stopwatch.Frequency * 5;

        // Accumulated lateness, repaid gradually over the following cycles
        long deficitTicks = 0;

        // If the stopwatch isn't high resolution, it won't be able to free-run the stream
        // nicely in software (most systems should be high resolution, though)
        if (!Stopwatch.IsHighResolution)
            Trace.WriteLine("Stopwatch is not high resolution — pipe pacing will be coarse");

        if (Interlocked.Exchange(ref s_environmentLogged, 1) == 0)
            DiagnosticLog.LogEnvironment();

        // Register for Pro Audio scheduling for the whole lifetime of the event loop
        var mmcssTaskIndex = 0;
        // Registered on this thread, the one that must run at Pro Audio priority; the using
        // reverts it when the loop ends.
        using var mmcssHandle = NativeMethods.AvSetMmThreadCharacteristicsA(ProAudioThreadClass, ref mmcssTaskIndex);
        if (mmcssHandle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            Trace.WriteLine($"Line #{_lineId}: AvSetMmThreadCharacteristics failed (0x{error:X8}) — " +
                            $"running at NORMAL priority instead of \"{ProAudioThreadClass}\"");
            DiagnosticLog.Log($"line={_lineId} MMCSS registration FAILED (0x{error:X8}) — normal priority");
        }
        else
        {
            DiagnosticLog.Log($"line={_lineId} MMCSS registered as \"{ProAudioThreadClass}\"");
        }

        // Its raw handle goes to the driver, so it must outlive the registration: the finally
        // below unregisters it before this using disposes it.
        using var ready = new AutoResetEvent(false);

        // Register the notification event with the driver
        var cookie = new NativeMethods.LineReqSetNotificationEvent
        {
            ApiVer = ApiVersion,
            Event = ready.SafeWaitHandle.DangerousGetHandle()
        };

        if (!NativeMethods.DeviceIoControl(
                _pipeHandle,
                WavePciIoControl.SetLineNotification,
                ref cookie,
                (uint) Marshal.SizeOf(cookie),
                0,
                0,
                0,
                0))
        {
            var error = Marshal.GetLastWin32Error();
            Trace.WriteLine($"Line #{_lineId}: SetNotificationEvent failed (0x{error:X8}) — pipe will not function");
            DiagnosticLog.Log($"line={_lineId} SetNotificationEvent FAILED (0x{error:X8}) — pipe dead");
            // Without the notification event the pipe cannot run, so the thread ends here.
            return;
        }

        var lastStreamPresence = false;
        var lastState = KsState.Stop;
        var lastBufferLength = 0U;
        var streamFrames = 0U;

        var diagEnabled = DiagnosticLog.IsEnabled;

        // Overshoot/downstream thresholds converted to Stopwatch ticks
        var anomalyOvershootTicks = (long) (AnomalyOvershootMs * Stopwatch.Frequency / 1000.0);
        var anomalyDownstreamTicks = (long) (AnomalyDownstreamMs * Stopwatch.Frequency / 1000.0);
        var anomalyGcPauseTicks = 10_000L; // 1 ms in 100-ns TimeSpan ticks
        var summaryIntervalTicks = (long) (SummaryIntervalMs * (Stopwatch.Frequency / 1000.0));

        var providerStarted = false;
        long runStart = 0, runFrames = 0;
        long peakDebtFrames = 0, minDebtFrames = 0, debtFrames = 0;
        long runStarvedFrames = 0, netDebtFrames = 0, peakNetDebtFrames = 0;
        int runSampleRate = 0;

        // Processor-change tracker, reset per run: uint.MaxValue until first observation
        var lastProcessor = uint.MaxValue;
        var notifySignaled = false;

        // GC counters and total pause duration sampled at the start of each cycle
        int gen0 = 0, gen1 = 0, gen2 = 0;
        long gcPauseBaseTicks = 0;

        // Aggregate accumulators of the open summary window — reset when a window opens
        var windowOpen = false;
        var windowStart = 0L;
        var windowFrames = 0L;
        var windowCycles = 0;
        var windowShortfall = 0;
        var windowNotify = 0;
        var windowBufferedMin = uint.MaxValue;
        var windowBufferedMax = 0U;
        var windowGen0 = 0;
        var windowGen1 = 0;
        var windowGen2 = 0;
        var windowGcPauseTicks = 0L;
        var windowProcessorChanges = 0;
        var windowProcessor = 0U;

        // Emit the open summary window as an aggregate record. Local so the run/window
        // accumulators just defined above stay visible
        void RecordSummary()
        {
            var record = new DiagRecord
            {
                Kind = DiagRecordKind.Summary,
                LineId = _lineId,
                WallClockTicks = DateTime.UtcNow.Ticks,
                WindowTicks = _cycleStart - windowStart,
                WindowFrames = windowFrames,
                WindowCycles = windowCycles,
                ShortfallCycles = windowShortfall,
                NotifyEvents = windowNotify,
                DebtFrames = debtFrames,
                PeakDebtFrames = peakDebtFrames,
                MinDebtFrames = minDebtFrames,
                StarvedFrames = runStarvedFrames,
                NetDebtFrames = netDebtFrames,
                PeakNetDebtFrames = peakNetDebtFrames,
                RunFrames = runFrames,
                RunTicks = _cycleStart - runStart,
                FramesBufferedMin = windowBufferedMin == uint.MaxValue ? 0U : windowBufferedMin,
                FramesBufferedMax = windowBufferedMax,
                BufferFrames = BufferFrames,
                StreamOverflows = StreamOverflows,
                StreamUnderflows = StreamUnderflows,
                SampleRate = runSampleRate,
                Gen0 = windowGen0,
                Gen1 = windowGen1,
                Gen2 = windowGen2,
                GcPauseTicks = windowGcPauseTicks,
                ProcessorNumber = windowProcessor,
                ProcessorChanges = windowProcessorChanges
            };

            DiagnosticLog.Record(in record);
        }

        try
        {
            while (!_threadCancellationTokenSource.IsCancellationRequested)
            {
                // Capture lines always take this path, even in Run; their data is written by
                // AddSamples, and this thread only answers the driver.
                if (lastState != KsState.Run || IsCapture)
                {
                    // Close any open summary window on leaving the free-run state
                    if (windowOpen)
                        RecordSummary();

                    windowOpen = false;
                    providerStarted = false;

                    // Waits at most 50 ms so cancellation is noticed; a timeout just goes round
                    // again.
                    if (!ready.WaitOne(_defaultLoopInterval))
                        continue;

                    // A signal without WaitingForHost set is ignored and gets no reply.
                    if (!IsWaitingForHost)
                        continue;

                    // Notify for stream presence change
                    if (HasStream != lastStreamPresence)
                    {
                        lastStreamPresence = HasStream;
                        OnStreamPresenceChanged();

                        // If stream doesn't really exist, pretend it was in a stopped state
                        if (!lastStreamPresence)
                            lastState = KsState.Stop;
                    }

                    // Update cached buffer length
                    if (lastBufferLength != BufferFrames)
                        lastBufferLength = BufferFrames;

                    // State changed, might as well notify before moving onto the free-run code
                    if (lastState != State)
                        lastState = HandleStateTransition(lastState, loopIntervalTicks, ref streamFrames);

                    // Signal data availability
                    Notify(0);

                    continue;
                }

                // A render line in Run rechecks the state every cycle; a change to anything but
                // Run drops back to the wait path.
                if (lastState != State)
                {
                    lastState = HandleStateTransition(lastState, loopIntervalTicks, ref streamFrames);

                    if (lastState != KsState.Run)
                        continue;
                }

                // #####################################################################

                /*
                 * Render Free-Run Code
                 */

                // Per-run and per-window diagnostic state, the first notification event,
                // and the GC baselines for this cycle
                if (diagEnabled)
                {
                    if (!providerStarted)
                    {
                        providerStarted = true;

                        // _cycleStart here is the timestamp HandleStateTransition took on entering
                        // Run.
                        runStart = _cycleStart;
                        runFrames = 0;
                        peakDebtFrames = minDebtFrames = debtFrames = 0;
                        runStarvedFrames = netDebtFrames = peakNetDebtFrames = 0;

                        var format = Format;
                        runSampleRate = (int) format.SampleRate;

                        lastProcessor = uint.MaxValue;
                        notifySignaled = false;
                    }

                    if (!windowOpen)
                    {
                        windowOpen = true;
                        windowStart = _cycleStart;
                        windowFrames = 0;
                        windowCycles = 0;
                        windowShortfall = 0;
                        windowNotify = 0;
                        windowBufferedMin = uint.MaxValue;
                        windowBufferedMax = 0;
                        windowGen0 = windowGen1 = windowGen2 = 0;
                        windowGcPauseTicks = 0;
                        windowProcessorChanges = 0;
                    }

                    // Only the first notification of a run is counted.
                    if (!notifySignaled && ready.WaitOne(0))
                    {
                        notifySignaled = true;
                        ++windowNotify;

                        // Put the event back, since the check above consumed it
                        ready.Set();
                    }

                    gen0 = GC.CollectionCount(0);
                    gen1 = GC.CollectionCount(1);
                    gen2 = GC.CollectionCount(2);
                    gcPauseBaseTicks = GC.GetTotalPauseDuration().Ticks;
                }

                /*
                 * Simulation: Create high precision wait, then spin out the remainder
                 */

                // Each cycle's target is pulled in by a share of the accumulated deficit
                var deficitNow = (deficitTicks / DeficitRecoveryRate);
                // Example: a 10 ms interval and a 1 ms deficit put the target 9.95 ms after the
                // previous cycle start.
                var targetTime = _cycleStart + loopIntervalTicks - deficitNow;

                if (Stopwatch.GetTimestamp() < targetTime - readyEpsilon)
                    HighPrecisionWait(targetTime - readyEpsilon);

                // Spins the final 0.5 ms so the target is met more closely than the timer alone
                // can.
                while (Stopwatch.GetTimestamp() < targetTime)
                {
                }

                // The "marker" of the loop
                var nextStart = _cycleStart = Stopwatch.GetTimestamp();

                // Calculate error from each loop, which should average out as it goes along
                var overshootTicks = nextStart - targetTime;

                // Updated accumulated error delta
                if (overshootTicks > 0)
                    deficitTicks = Math.Min(deficitTicks + overshootTicks, CalculateOvershootCap());

                // The share pulled in this cycle is paid off, never going below zero: 0.3 ms late
                // with no deficit leaves 0.3 ms, of which 0.015 ms is repaid on the next cycle.
                deficitTicks = Math.Max(deficitTicks - deficitNow, 0);

                // Periodically track stream flags and xrun counters
                if (nextStart - _lastDiagTimestamp > diagInterval)
                {
                    _lastDiagTimestamp = nextStart;
                    var flags = StreamFlagsValue;
                    if (flags != _lastLoggedStreamFlags)
                    {
                        _lastLoggedStreamFlags = flags;
                    }

                    var overflows = StreamOverflows;
                    var underflows = StreamUnderflows;
                    if (overflows != _lastLoggedOverflows || underflows != _lastLoggedUnderflows)
                    {
                        _lastLoggedOverflows = overflows;
                        _lastLoggedUnderflows = underflows;
                    }
                }

                var framesBuffered = FramesBuffered;
                // At most one cycle's worth of frames, and never more than the driver has
                // buffered; a backlog larger than one cycle is still read at one cycle's worth per
                // cycle.
                var cycleReadFrames = Math.Min(streamFrames, framesBuffered);

                // Per-cycle buffer occupancy, shortfall and starvation counters
                if (diagEnabled)
                {
                    ++windowCycles;
                    if (framesBuffered < windowBufferedMin) windowBufferedMin = framesBuffered;
                    if (framesBuffered > windowBufferedMax) windowBufferedMax = framesBuffered;

                    // A cycle that came around on time but found less than a full cycle buffered
                    if (overshootTicks < anomalyOvershootTicks && framesBuffered < streamFrames)
                        ++windowShortfall;

                    if (framesBuffered < streamFrames)
                    {
                        runStarvedFrames += streamFrames - framesBuffered;
                    }
                }

                /*
                 * Read Render Data
                 */

                var bits = Format.bitsPerSample;
                var downstreamStart = diagEnabled ? Stopwatch.GetTimestamp() : 0L;
                // Stays 0 for widths other than 16 and 32 bits, and the position does not move
                // then.
                uint framesRead = 0;

                // Only 16-bit and 32-bit data is handed to listeners
                if (bits == 16 || bits == 32)
                {
                    while (cycleReadFrames != 0)
                    {
                        // Amount until the wrap boundary
                        var chunk = Math.Min(cycleReadFrames, BufferFrames - DevicePos);

                        // Reads stop at the ring's end and continue from 0: with 960 buffer
                        // frames, position 900 and 120 frames to read, 60 frames go out, then 60
                        // from position 0.
                        var span = GetDeviceSpan(chunk);
                        // Listeners get a span over the shared ring on this thread; they must use
                        // or copy it before returning, because the position moves past it right
                        // after. With no listener, the frames are skipped all the same.
                        DataAvailable?.Invoke(this, span, bits, (int) chunk);
                        AdvanceDevicePosition(chunk);

                        cycleReadFrames -= chunk;
                        framesRead += chunk;
                    }
                }

                if (diagEnabled)
                {
                    // The downstream cost of this cycle
                    var downstreamTicks = Stopwatch.GetTimestamp() - downstreamStart;
                    windowFrames += framesRead;
                    runFrames += framesRead;

                    if (runSampleRate > 0)
                    {
                        // Debt: frames expected from the elapsed run time at the run's sample
                        // rate, less the frames actually read; net debt also discounts starvation
                        var expectedFrames = (long) ((nextStart - runStart)
                                                     * (double) runSampleRate / Stopwatch.Frequency);
                        // Example: 1 s into a 48 kHz run, 48,000 frames are expected; reading
                        // 47,520 leaves a debt of 480.
                        debtFrames = expectedFrames - runFrames;
                        netDebtFrames = debtFrames - runStarvedFrames;

                        if (debtFrames > peakDebtFrames) peakDebtFrames = debtFrames;
                        if (debtFrames < minDebtFrames) minDebtFrames = debtFrames;
                        if (netDebtFrames > peakNetDebtFrames) peakNetDebtFrames = netDebtFrames;
                    }

                    // Refreshed every cycle so a mid-run migration is visible
                    var currentProcessor = NativeMethods.GetCurrentProcessorNumber();

                    // uint.MaxValue marks that nothing has been read yet, so the first cycle of a
                    // run counts no change.
                    if (lastProcessor != uint.MaxValue && currentProcessor != lastProcessor) ++windowProcessorChanges;
                    lastProcessor = currentProcessor;
                    windowProcessor = currentProcessor;

                    var gen0Delta = GC.CollectionCount(0) - gen0;
                    var gen1Delta = GC.CollectionCount(1) - gen1;
                    var gen2Delta = GC.CollectionCount(2) - gen2;
                    var gcPauseDelta = GC.GetTotalPauseDuration().Ticks - gcPauseBaseTicks;
                    windowGen0 += gen0Delta;
                    windowGen1 += gen1Delta;
                    windowGen2 += gen2Delta;
                    windowGcPauseTicks += gcPauseDelta;

                    // Anomalous cycles only — GetGCMemoryInfo is only fetched once something
                    // already qualified as anomalous
                    if (overshootTicks >= anomalyOvershootTicks
                        || downstreamTicks >= anomalyDownstreamTicks
                        || gcPauseDelta >= anomalyGcPauseTicks
                        || gen2Delta > 0)
                    {
                        // Fetched only for cycles already judged anomalous.
                        var gcInfo = GC.GetGCMemoryInfo();
                        long lastGcPauseTicks = 0;
                        foreach (var p in gcInfo.PauseDurations)
                            if (p.Ticks > lastGcPauseTicks) lastGcPauseTicks = p.Ticks;

                        var record = new DiagRecord
                        {
                            Kind = DiagRecordKind.Anomaly,
                            LineId = _lineId,
                            WallClockTicks = DateTime.UtcNow.Ticks,
                            OvershootTicks = overshootTicks,
                            DeficitTicks = deficitTicks,
                            DownstreamTicks = downstreamTicks,
                            DebtFrames = debtFrames,
                            PeakDebtFrames = peakDebtFrames,
                            MinDebtFrames = minDebtFrames,
                            StarvedFrames = runStarvedFrames,
                            NetDebtFrames = netDebtFrames,
                            PeakNetDebtFrames = peakNetDebtFrames,
                            RunFrames = runFrames,
                            RunTicks = nextStart - runStart,
                            SampleRate = runSampleRate,
                            FramesBuffered = framesBuffered,
                            BufferFrames = BufferFrames,
                            FramesRead = framesRead,
                            StreamOverflows = StreamOverflows,
                            StreamUnderflows = StreamUnderflows,
                            Gen0 = gen0Delta,
                            Gen1 = gen1Delta,
                            Gen2 = gen2Delta,
                            GcPauseTicks = gcPauseDelta,
                            GcGeneration = gcInfo.Generation,
                            GcConcurrent = gcInfo.Concurrent,
                            GcLastPauseTicks = lastGcPauseTicks,
                            ProcessorNumber = currentProcessor
                        };

                        DiagnosticLog.Record(in record);
                    }

                    if (nextStart - windowStart >= summaryIntervalTicks)
                    {
                        RecordSummary();
                        // The next cycle opens a new window with fresh accumulators.
                        windowOpen = false;
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Any exception ends the loop; it is only traced, not rethrown.
            Trace.WriteLine($"Line #{_lineId}: EventLoop terminated with unhandled exception: {e}");
        }
        finally
        {
            // If this pipe was mid-Run when the loop exits via any path (cancel, host
            // crash, unhandled exception), make sure GC latency mode is restored so the
            // process doesn't stay pinned at SustainedLowLatency
            if (lastState == KsState.Run)
                UpdateGcLatencyMode(KsState.Run, KsState.Stop);

            // Best-effort unregister of the notification event, then close the handle
            try
            {
                cookie = new NativeMethods.LineReqSetNotificationEvent
                {
                    ApiVer = ApiVersion,
                    Event = IntPtr.Zero
                };

                NativeMethods.DeviceIoControl(
                    _pipeHandle,
                    WavePciIoControl.SetLineNotification,
                    ref cookie,
                    (uint) Marshal.SizeOf(cookie),
                    0,
                    0,
                    0,
                    0);
            }
            catch (Exception)
            {
                // Swallow and quit
            }

            try
            {
                // This thread closes the pipe handle on every exit from the loop, so requests
                // through it fail afterwards.
                _pipeHandle.Close();
            }
            catch (Exception)
            {
                // Swallow and quit
            }
        }
    }

    private KsState HandleStateTransition(KsState oldState, long loopIntervalTicks, ref uint streamFrames)
    {
        var newState = State;
        // Handlers get the old state and run on the event loop thread; the new state is in State.
        OnStateChanged(oldState);
        UpdateGcLatencyMode(oldState, newState);

        switch (newState)
        {
            case KsState.Run:
                _cycleStart = Stopwatch.GetTimestamp();
                // Recomputed only on entering Run: a 10 ms interval at 48 kHz gives 480 frames per
                // cycle.
                streamFrames = Format.UsecToFrames(loopIntervalTicks * 1e6 / Stopwatch.Frequency);

                // State-transition record for analysis
                _lastLoggedStreamFlags = StreamFlagsValue;
                DiagnosticLog.Log($"line={_lineId} RUN capture={IsCapture} format={Format} " +
                                  $"loopFrames={streamFrames} bufferFrames={BufferFrames} " +
                                  $"flags={_lastLoggedStreamFlags} " +
                                  $"latencyMode={GCSettings.LatencyMode}");
                break;

            case KsState.Stop:
                break;
        }

        return newState;
    }

    private unsafe void AdvanceDevicePosition(uint frames)
    {
        if (frames == 0)
            return;

        // Wraps at the ring's end: 900 + 120 in a 960-frame ring gives 60. BufferFrames must be
        // non-zero here.
        DevicePos = (DevicePos + frames) % BufferFrames;
        DevicePosBytes = Format.FramesToBytes(DevicePos);

        Notify(COMMON_DATA_UPDATED);
    }

    /// <summary>
    /// Preconditions for a write into the ring: capture lines only, Run state.
    /// </summary>
    private bool PrepareForWrite(int sampleCount, out uint frames)
    {
        frames = 0;

        // Writes to a render line, or outside Run, are dropped without error.
        if (!IsCapture)
            return false;

        if (State != KsState.Run)
            return false;

        // Whole frames only: 5 samples on a stereo line give 2 frames, and the odd sample is
        // dropped.
        frames = (uint) (sampleCount / Format.channels);
        return true;
    }

    /// <summary>
    /// Frame-by-frame copy into the ring, chunked at the wrap boundary the same way the
    /// Run-state read loop does. Generic over sample width.
    /// Always copies `frames * channels` samples
    /// </summary>
    private unsafe void WriteSamplesToDevice<T>(T[] buffer, uint frames) where T : unmanaged
    {
        var offset = 0; // in frames

        while (frames != 0)
        {
            var chunk = Math.Min(frames, BufferFrames - DevicePos);

            var sampleCount = (int) chunk * Format.channels;
            var sampleOffset = offset * Format.channels;

            // buffer must hold frames * channels samples, otherwise AsSpan throws.
            ReadOnlySpan<byte> src = MemoryMarshal.AsBytes(buffer.AsSpan(sampleOffset, sampleCount));
            src.CopyTo(new Span<byte>((void*) DevicePosPointer, src.Length));

            AdvanceDevicePosition(chunk);

            offset += (int) chunk;
            frames -= chunk;
        }
    }

    /// <summary>
    /// Capture ingress: one `short[]` block, one ring write. Only valid on lines whose
    /// Format.bitsPerSample is 16; throws InvalidOperationException rather than
    /// silently misinterpreting the samples otherwise
    /// </summary>
    public void AddSamples(short[] buffer)
    {
        AddSamples(buffer, buffer.Length);
    }

    /// <summary>
    /// Count-limited variant of the above: copies only `count` samples from `buffer`
    /// (which may be a larger pooled array), so callers don't have to allocate an
    /// exact-size block per call
    /// </summary>
    public void AddSamples(short[] buffer, int count)
    {
        // The width check comes first, so a mismatched call throws even when the write would have
        // been dropped.
        if (Format.bitsPerSample != 16)
            throw new InvalidOperationException(
                $"Cannot write 16-bit samples to a pipe not configured for 16-bit audio.");

        if (!PrepareForWrite(count, out var frames))
            return;

        WriteSamplesToDevice(buffer, frames);
    }

    /// <summary>
    /// 32-bit int overload — same primitive as <see cref="AddSamples(short[])" />,
    /// for lines configured for 32-bit audio
    /// </summary>
    public void AddSamples(int[] buffer)
    {
        AddSamples(buffer, buffer.Length);
    }

    public void AddSamples(int[] buffer, int count)
    {
        if (Format.bitsPerSample != 32)
            throw new InvalidOperationException(
                $"Cannot write 32-bit samples to a pipe not configured for 32-bit audio.");

        if (!PrepareForWrite(count, out var frames))
            return;

        WriteSamplesToDevice(buffer, frames);
    }

    /// <summary>
    /// `sender` is this Pipe at every raise site
    /// </summary>
    public delegate void PcmDataAvailableHandler(Pipe sender, ReadOnlySpan<byte> data, int bitsPerSample, int frames);

    /// <summary>
    /// Raised on the event loop thread, once per contiguous chunk, so one cycle can raise it twice
    /// at the wrap.
    /// </summary>
    public event PcmDataAvailableHandler? DataAvailable;

    public void Cancel()
    {
        // Only requests the stop; it does not wait for the loop to end.
        _threadCancellationTokenSource.Cancel();
    }

    private void ReleaseUnmanagedResources()
    {
        _threadCancellationTokenSource.Cancel();

        // Bounded join: a thread that outlives the timeout is the lesser failure
        // compared to hanging cleanup forever
        _eventLoop.Join(JoinTimeoutMs);
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_isDisposed)
            return;

        _isDisposed = true;

        ReleaseUnmanagedResources();

        // Release unmanaged resources only if detached from event loop
#pragma warning disable CA1416
        if (!_eventLoop.IsAlive)
        {
            // When the loop outlives the join, these stay undisposed; the loop's own finally still
            // closes the pipe handle.
            _pipeHandle.Dispose();
            _threadCancellationTokenSource.Dispose();
            _waitTimer.Dispose();
        }
    }

    private bool _isDisposed;
}
