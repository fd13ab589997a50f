using System;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Wave;

namespace DAXWPF.Audio;

/// <summary>
/// Captures audio in using wasapi shared or exclusive mode.
/// Additionally acts as an IWaveProvider so that we continue to have access
/// to our captured samples
/// </summary>
public class WasapiCaptureWaveProvider : IWaveProvider
{
    /// <summary>
    /// Default output is 24 kHz stereo IEEE float.
    /// </summary>
    private static readonly WaveFormat DefaultWaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(24000, 2);

    private WasapiCapture _waveIn;
    private BufferedWaveProvider _bufferedWaveProvider;
    private DmoOutputDataBuffer _outputBuffer;
    private DmoResampler _dmoResampler;
    private MediaBuffer _inputMediaBuffer;
    private int _latency;

    /// <summary>
    /// Fires when data is available for reading.
    /// </summary>
    public event EventHandler<WaveInEventArgs> DataAvailable;

    /// <summary>
    /// Instantiates a capture provider against the default capture device in shared mode
    /// </summary>
    /// <param name="desiredLatency">Latency of captured audio in ms. Must exceed 2 * WasapiCapture.RefTimesPerMillisecond</param>
    public WasapiCaptureWaveProvider(int desiredLatency = 10) : this(DefaultWaveFormat, desiredLatency)
    {
    }

    public WasapiCaptureWaveProvider(WaveFormat outputWaveFormat, int desiredLatency = 10) : this(
        WasapiCapture.GetDefaultCaptureDevice(), outputWaveFormat, desiredLatency)
    {
    }

    /// <summary>
    /// Instantiates a capture provider against the specified capture device in shared mode
    /// </summary>
    /// <param name="captureDevice">Capture device to record from.</param>
    /// <param name="desiredLatency">Latency of captured audio in ms. Must exceed 2 * WasapiCapture.RefTimesPerMillisecond</param>
    public WasapiCaptureWaveProvider(MMDevice captureDevice, int desiredLatency = 10) : this(captureDevice,
        DefaultWaveFormat, desiredLatency)
    {
    }

    /// <summary>
    /// Instantiates a capture provider against the specified capture device in shared mode
    /// </summary>
    /// <param name="captureDevice">Capture device to record from.</param>
    /// <param name="outputWaveFormat">Output wave format</param>
    /// <param name="desiredLatency">Latency of captured audio in ms. Must exceed 2 * WasapiCapture.RefTimesPerMillisecond</param>
    public WasapiCaptureWaveProvider(MMDevice captureDevice, WaveFormat outputWaveFormat, int desiredLatency = 10)
    {
        CaptureDevice = captureDevice;
        _latency = desiredLatency;

        _waveIn = new WasapiCapture(captureDevice, true, desiredLatency)
        {
           ShareMode = AudioClientShareMode.Shared
        };
        try
        {
            // If the device does not accept the output format in exclusive mode, capture uses the
            // closest match it reports, or MMDeviceHelper's pick when there is none.
            if (!captureDevice.AudioClient.IsFormatSupported(AudioClientShareMode.Exclusive,
                    outputWaveFormat, out var closestMatch))
                _waveIn.WaveFormat = closestMatch ?? MMDeviceHelper.FindExclusiveWaveFormat(captureDevice);
        }
        catch (NotSupportedException)
        {
            //"The requested feature is not implemented"
            _waveIn.ShareMode = AudioClientShareMode.Shared;
            // If the format query is not supported, capture falls back to the shared mix format.
            _waveIn.WaveFormat = captureDevice.AudioClient.MixFormat;
        }
        catch (COMException exception) when (exception.ErrorCode == -2004287474)
        {
            //"Invalid format error"
            _waveIn.ShareMode = AudioClientShareMode.Shared;
            // An invalid-format COM error falls back to the mix format in the same way.
            _waveIn.WaveFormat = captureDevice.AudioClient.MixFormat;
        }
        
        // The buffer holds ten times the latency, for example 100 ms at 10 ms. With
        // DiscardOnBufferOverflow off, AddSamples throws when the buffer is full. With ReadFully
        // off, Read returns only what is buffered.
        _bufferedWaveProvider = new BufferedWaveProvider(outputWaveFormat)
        {
            DiscardOnBufferOverflow = false,
            ReadFully = false,
            BufferDuration = TimeSpan.FromMilliseconds(_latency * 10)
        };
        
        _dmoResampler = new DmoResampler();
        // The DMO resampler converts the capture format into the output format. Either format
        // being rejected makes construction fail with ArgumentException.
        if (!_dmoResampler.MediaObject.SupportsInputWaveFormat(0, _waveIn.WaveFormat))
        {
            throw new ArgumentException("Unsupported Input Stream format");
        }

        _dmoResampler.MediaObject.SetInputWaveFormat(0, _waveIn.WaveFormat);

        // The sample rate has been shown to be either 24000 or 48000
        if (!_dmoResampler.MediaObject.SupportsOutputWaveFormat(0, _bufferedWaveProvider.WaveFormat))
        {
            throw new ArgumentException("Unsupported Output Stream Format");
        }

        _dmoResampler.MediaObject.SetOutputWaveFormat(0, _bufferedWaveProvider.WaveFormat);

        // One second of input, for example 48 kHz stereo float = 384000 bytes. A capture callback
        // larger than this will not fit.
        _inputMediaBuffer = new MediaBuffer(_waveIn.WaveFormat.AverageBytesPerSecond); // 1 second of buffer

        // One second of output, for example 24000 * 2 * 4 = 192000 bytes at the default format.
        _outputBuffer = new DmoOutputDataBuffer(_bufferedWaveProvider.WaveFormat.AverageBytesPerSecond); // 1 second o buffer

        // Subscribed last, so callbacks only ever see the fully built chain.
        _waveIn.DataAvailable += OnDataAvailable;
    }

    public void Dispose()
    {
        Stop();
        _waveIn?.Dispose();
        _waveIn = null;
    }

    /// <summary>
    /// Start recording
    /// </summary>
    public void Start()
    {
        // Clearing the buffer discards audio left from an earlier run before recording restarts.
        _bufferedWaveProvider.ClearBuffer();
        try
        {
            _waveIn.StartRecording();
        }
        catch (Exception)
        {
            // If start fails, the whole chain is rebuilt in shared mode on the mix format with the
            // same output format. A second failure propagates to the caller.
            _waveIn?.Dispose();
            var format = _bufferedWaveProvider.WaveFormat;
            // The retry uses a fixed 10 ms capture latency, while the buffer duration still
            // follows _latency.
            _waveIn = new WasapiCapture(CaptureDevice, true, 10)
            {
                ShareMode = AudioClientShareMode.Shared,
                WaveFormat = CaptureDevice.AudioClient.MixFormat
            };
            _bufferedWaveProvider = new BufferedWaveProvider(format)
            {
                DiscardOnBufferOverflow = false,
                ReadFully = false,
                BufferDuration = TimeSpan.FromMilliseconds(_latency * 10)
            };
        
            _dmoResampler = new DmoResampler();
            if (!_dmoResampler.MediaObject.SupportsInputWaveFormat(0, _waveIn.WaveFormat))
            {
                throw new ArgumentException("Unsupported Input Stream format");
            }

            _dmoResampler.MediaObject.SetInputWaveFormat(0, _waveIn.WaveFormat);

            // The sample rate has been shown to be either 24000 or 48000
            if (!_dmoResampler.MediaObject.SupportsOutputWaveFormat(0, _bufferedWaveProvider.WaveFormat))
            {
                throw new ArgumentException("Unsupported Output Stream Format");
            }

            _dmoResampler.MediaObject.SetOutputWaveFormat(0, _bufferedWaveProvider.WaveFormat);

            _inputMediaBuffer = new MediaBuffer(_waveIn.WaveFormat.AverageBytesPerSecond); // 1 second of buffer

            _outputBuffer = new DmoOutputDataBuffer(_bufferedWaveProvider
                .WaveFormat.AverageBytesPerSecond); // 1 second o buffer

            _waveIn.DataAvailable += OnDataAvailable;
            _waveIn.StartRecording();
        }
    }

    /// <summary>
    /// Stop Recording
    /// </summary>
    public void Stop()
    {
        _waveIn?.StopRecording();
    }

    private void OnDataAvailable(object sender, WaveInEventArgs e)
    {
        _inputMediaBuffer.LoadData(e.Buffer, e.BytesRecorded);
        _dmoResampler.MediaObject.ProcessInput(0, _inputMediaBuffer, DmoInputDataBufferFlags.None, 0, 0);
        // Resets the output length so bytes from the previous callback are not retrieved again.
        _outputBuffer.MediaBuffer.SetLength(0);
        _dmoResampler.MediaObject.ProcessOutput(DmoProcessOutputFlags.None, 1, new[] {_outputBuffer});
        if (_outputBuffer.Length != 0)
        {
            var buffer = new byte[_outputBuffer.Length];
            _outputBuffer.RetrieveData(buffer, 0);
            try
            {
                // When the buffer is full, the samples from this callback are lost, but the event
                // below is still raised.
                _bufferedWaveProvider.AddSamples(buffer, 0, buffer.Length);
            }
            catch (InvalidOperationException)
            {
                // Buffer full, prolly passing samples back to fast.
            }

            // Handlers get the raw capture arguments in the capture format, not the resampled
            // bytes. The event is raised only when the resampler produced output.
            DataAvailable?.Invoke(this, e);
        }
    }

    /// <summary>
    /// Read samples from circular buffer
    /// </summary>
    /// <param name="buffer">Byte array to fill with audio data</param>
    /// <param name="offset">Offset into buffer</param>
    /// <param name="count">Max bytes to read</param>
    /// <returns>Bytes read (if less than the requested amount, zeroes are placed in the end)</returns>
    public int Read(byte[] buffer, int offset, int count)
    {
        // Returns resampled audio in the output format.
        return _bufferedWaveProvider.Read(buffer, offset, count);
    }

    /// <summary>
    /// WaveFormat of this WaveProvider.
    /// </summary>
    public WaveFormat WaveFormat => _bufferedWaveProvider.WaveFormat;


    /// <summary>
    /// Number of bytes currently buffered by this WaveProvider.
    /// </summary>
    public long Length => _bufferedWaveProvider.BufferedBytes;

    public MMDevice CaptureDevice { get; }
}
