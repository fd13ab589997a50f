using System;
using System.Diagnostics;
using NAudio.Dsp;
using ThinAudioGateway;

namespace DAXWPF.Audio;

/// <summary>
/// This Wave provider encompasses all the basic functionalities of audio streaming and configuration
/// </summary>
public class TagWaveProvider : IDisposable
{
    /// <summary> Event handler for Presence (pipe detection) of currect handle </summary>
    public event EventHandler<bool> StreamPresenceChanged;

    /// <summary> Event handler for Stream State of currect handle </summary>
    public event EventHandler<KsState> StreamStateChanged;

    /// <summary> Audio driver pipe </summary>
    protected readonly Pipe TagPipe;

    /// <summary>
    /// One resampler per instance. ResamplerLock serialises rate changes against the prepare/out
    /// sequence in the derived classes.
    /// </summary>
    protected readonly WdlResampler Resampler = new();

    /// <summary> The lock for the resampler </summary>
    protected readonly object ResamplerLock = new();

    private int _pipeSampleRate;
    private int _streamSampleRate;

    protected const int NumChannels       = 2;
    private   const int BitsPerSample     = 32;
    private   const int BytesPerContainer = 4;
    private const uint StandardAdvertisedSampleRate = 48_000;

    private bool _isDisposed;

    /// <summary>
    /// Constructor method
    /// </summary>
    /// <param name="lineId">Audio Driver line ID</param>
    /// <param name="minimumBufferLength">Audio Wave Provider Buffer size</param>
    public TagWaveProvider(uint lineId, TimeSpan minimumBufferLength)
    {
        Resampler.SetMode(true, 1, true, 64, BitsPerSample);
        // In feed mode, ResamplePrepare takes the number of input frames available, which is how
        // both derived classes call it.
        Resampler.SetFeedMode(true);
        // If pipe creation fails, TagPipe stays null. Every member below then falls back to a
        // default or does nothing.
        try
        {
            // create the audio pipe
            TagPipe = Driver.Instance.CreatePipe(lineId, minimumBufferLength);
            TagPipe.StreamPresenceChanged += TagPipeStreamPresenceChanged;
            TagPipe.StreamStateChanged += TagPipeStreamStateChanged;
        }
        catch (Exception e)
        {
            Trace.WriteLine(e.Message);
        }
    }

    /// <summary>
    /// Gets or sets the use native sample rate flag
    /// </summary>
    public bool UseNativeSampleRate { get; set; }

    /// <summary>
    /// Gets or sets the audio pipe sample rate.
    /// </summary>
    public int PipeSampleRate
    {
        get => _pipeSampleRate;
        set
        {
            // Writing the field and updating the resampler under one lock keeps the resampler from
            // seeing a half-updated pair of rates.
            lock (ResamplerLock)
            {
                _pipeSampleRate = value;
                UpdateResamplerRates();
            }

            var bitrate = UseNativeSampleRate ? (uint)value : StandardAdvertisedSampleRate;
            // While the pipe is running, only the resampler follows the new rate. FormatRange and
            // DefaultFormat keep their previous values.
            if (State == KsState.Run)
                return;
            FormatRange  = new FormatRange
            {
                MaxSamplingRate = bitrate,
                MinSamplingRate = bitrate,
                MaxBitsPerSample = BitsPerSample,
                MinBitsPerSample = BitsPerSample,
                MaxNumChannels = NumChannels,
                MinNumChannels = NumChannels,
                MaxBytesPerContainer = BytesPerContainer,
                MinBytesPerContainer = BytesPerContainer,
            };
            DefaultFormat = new WaveFormat
            {
                samplingRate = bitrate,
                bitsPerSample = BitsPerSample,
                numChannels = NumChannels,
                bytesPerContainer = BytesPerContainer,
                channelConfig = 3,
            };
        }
    }

    /// <summary>
    /// Gets or sets the stream sample rate.
    /// </summary>
    public int StreamSampleRate
    {
        get => _streamSampleRate;
        set
        {
            lock (ResamplerLock)
            {
                _streamSampleRate = value;
                UpdateResamplerRates();
            }
        }
    }

    /// <summary>
    /// Updates the resampler rates
    /// </summary>
    protected virtual void UpdateResamplerRates()
    {
        // If either rate is zero or less, the resampler keeps its previous rates.
        if (_pipeSampleRate > 0 && _streamSampleRate > 0)
        {
            // Render direction: the stream rate is the input and the pipe rate is the output.
            Resampler.SetRates(_streamSampleRate, _pipeSampleRate);
        }
    }

    private void TagPipeStreamPresenceChanged(object sender, bool presence)
    {
        StreamPresenceChanged?.Invoke(sender, presence);
    }

    private void TagPipeStreamStateChanged(object sender, KsState oldState)
    {
        // Only update the pipe sample rate when transitioning INTO Run.
        // The backing field is written directly, the pipe formats are left untouched.
        if (TagPipe?.State == KsState.Run && oldState != KsState.Run)
        {
            // On entering Run, the rate the pipe actually negotiated replaces the configured rate.
            // The event is forwarded on every state change either way.
            var devSr = (int)Format.SampleRate;
            if (devSr > 0 && devSr != _pipeSampleRate)
            {
                lock (ResamplerLock)
                {
                    _pipeSampleRate = devSr;
                    UpdateResamplerRates();
                }
            }
        }
        StreamStateChanged?.Invoke(sender, oldState);
    }

    public FormatRange FormatRange
    {
        set
        {
            if (TagPipe == null)
                return;
            TagPipe.FormatRange = value;
        }
        get => TagPipe?.FormatRange ?? new FormatRange();
    }

    public WaveFormat DefaultFormat
    {
        set
        {
            if (TagPipe == null)
                return;
            TagPipe.DefaultFormat = value;
        }
        get => TagPipe?.DefaultFormat ?? new WaveFormat();
    }

    public WaveFormatExtensible Format => TagPipe?.Format ?? new WaveFormatExtensible();

    /// <summary>
    /// Gets the current pipe state.
    /// </summary>
    public KsState State => TagPipe?.State ?? KsState.Stop;

    /// <summary>
    /// The cancel.
    /// </summary>
    public void Cancel()
    {
        TagPipe?.Cancel();
    }

    /// <summary>
    /// Releases the unmanaged resources. 
    /// </summary>
    protected virtual void ReleaseUnmanagedResources()
    {
        if (TagPipe != null)
        {
            TagPipe.StreamPresenceChanged -= TagPipeStreamPresenceChanged;
            TagPipe.StreamStateChanged -= TagPipeStreamStateChanged;
            TagPipe.Dispose();
        }
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_isDisposed)
            return;

        _isDisposed = true;
        ReleaseUnmanagedResources();
        GC.SuppressFinalize(this);
    }
}
