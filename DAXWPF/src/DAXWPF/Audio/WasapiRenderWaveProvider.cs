using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace DAXWPF.Audio;

/// <summary>
/// This class encapsulates the audio provider that is playing audio samples
/// for the remote client.
/// </summary>
public class WasapiRenderWaveProvider
{
    private WasapiOut _outputStream;
    private ResamplerDmoStream _outputResampler;

    private readonly BufferedWaveProvider _outputBuffer;

    /// <summary>Initializes a new instance of the <see cref="WasapiRenderWaveProvider"/> class.</summary>
    public WasapiRenderWaveProvider() : this(MMDeviceHelper.GetDefaultDevice(DataFlow.Render))
    {
    }

    /// <summary>Initializes a new instance of the <see cref="WasapiRenderWaveProvider"/> class.</summary>
    /// <param name="outputDevice">The output device.</param>
    public WasapiRenderWaveProvider(MMDevice outputDevice) : this(outputDevice, WaveFormat.CreateIeeeFloatWaveFormat(24000, 2), AudioClientShareMode.Exclusive)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="WasapiRenderWaveProvider"/> class.</summary>
    /// <param name="outputDevice">The output device.</param>
    /// <param name="inputFormat">The input format.</param>
    /// <param name="mode">The mode.</param>
    public WasapiRenderWaveProvider(MMDevice outputDevice, WaveFormat inputFormat, AudioClientShareMode mode) : this(outputDevice, MMDeviceHelper.FindExclusiveWaveFormat(outputDevice), inputFormat, mode, true)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="WasapiRenderWaveProvider"/> class.</summary>
    /// <param name="outputDevice">The output device.</param>
    /// <param name="outputFormat">The output format.</param>
    /// <param name="inputFormat">The input format.</param>
    /// <param name="mode">The mode.</param>
    /// <param name="fallback">if set to <c>true</c> [fallback].</param>
    public WasapiRenderWaveProvider(MMDevice outputDevice, WaveFormat outputFormat, WaveFormat inputFormat, AudioClientShareMode mode, bool fallback)
    {
        AudioMode = mode;
        // Holds 100 ms of input; when full, new samples are dropped instead of growing the buffer.
        // At the default 24 kHz stereo float that is 2400 frames, 19200 bytes.
        _outputBuffer = new BufferedWaveProvider(inputFormat)
        {
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromMilliseconds(100),
        };

        if (mode == AudioClientShareMode.Exclusive)
        {
            try
            {
                // Exclusive mode uses event sync with 10 ms latency. The resampler converts the
                // input to the device's exclusive format.
                _outputStream = new WasapiOut(outputDevice, AudioClientShareMode.Exclusive, true, 10);
                _outputResampler = new ResamplerDmoStream(_outputBuffer, outputFormat);
                _outputStream.Init(_outputResampler);
                // Success skips the shared setup below. Any failure in this block either rethrows
                // or falls through to shared mode.
                return;
            }
            catch (Exception)
            {
                // if fallback is true, exclusive is attempted first then fallback to shared
                if (!fallback)
                    throw;
            }
        }

        // Shared here
        _outputStream?.Dispose();

        // Shared mode plays the buffer directly with no resampler, so nothing is left in
        // _outputResampler on this path.
        _outputStream = new WasapiOut(outputDevice, AudioClientShareMode.Shared, false, 10);
        _outputStream.Init(_outputBuffer);
    }

    /// <summary>
    /// Gets the Audio Share Mode.
    /// </summary>
    public AudioClientShareMode AudioMode { get; }

    /// <summary>
    /// The AddSamples method.
    /// </summary>
    /// <param name="buffer">The buffer byte array.</param>
    /// <param name="offset">The offset.</param>
    /// <param name="count">The count.</param>
    public void AddSamples(byte[] buffer, int offset, int count)
    {
        // Samples arriving while not playing, or after Dispose has nulled the stream, are dropped
        // rather than queued.
        if (_outputStream?.PlaybackState != PlaybackState.Playing)
            return;

        _outputBuffer.AddSamples(buffer, offset, count);
    }

    /// <summary>The stop.</summary>
    public void Stop()
    {
        _outputStream.Stop();
    }

    /// <summary>The play.</summary>
    public void Play()
    {
        // Stale samples from before the last Stop are cleared so playback starts with fresh audio.
        _outputBuffer.ClearBuffer();
        _outputStream.Play();
    }

    /// <summary>Releases the output stream and the resampler.</summary>
    public void Dispose()
    {
        _outputStream?.Dispose();
        _outputResampler?.Dispose();
        // Nulling the stream makes later AddSamples calls return early.
        _outputStream = null;
        _outputResampler = null;
    }
}
