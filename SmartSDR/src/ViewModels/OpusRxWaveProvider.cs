using System;
using Concentus;
using Flex.Smoothlake.FlexLib;
using NAudio.Wave;

namespace SmartSDR.ViewModels;

/// <summary>
/// A wave provider for the radio's remote RX audio: each Opus packet of the stream is decoded
/// and played at RXGain.
/// </summary>
public class OpusRxWaveProvider : IWaveProvider
{
    private const int SAMPLE_RATE = 24_000;
    private const int CHANNELS = 2;
    private const int MAX_FRAME_SIZE = SAMPLE_RATE * 120 / 1000;   // the longest Opus packet, 120 ms

    private readonly IOpusDecoder _decoder = OpusCodecFactory.CreateDecoder(SAMPLE_RATE, CHANNELS);
    private readonly float[] _pcm = new float[MAX_FRAME_SIZE * CHANNELS];
    private readonly BufferedWaveProvider _buffer;

    /// <summary>
    /// Creates a new instance of OpusRxWaveProvider.
    /// </summary>
    /// <param name="stream">The radio's remote RX audio stream.</param>
    public OpusRxWaveProvider(RXRemoteAudioStream stream)
    {
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(SAMPLE_RATE, CHANNELS);
        _buffer = new BufferedWaveProvider(WaveFormat) { DiscardOnBufferOverflow = true };
        stream.OpusPacketReceived += Stream_OpusPacketReceived;
    }

    /// <summary>
    /// Gets the wave format.
    /// </summary>
    public WaveFormat WaveFormat { get; }

    /// <summary>
    /// The gain the audio plays at, 0-100.
    /// </summary>
    public int RXGain { get; set; }

    private void Stream_OpusPacketReceived(RXRemoteAudioStream stream, byte[] packet)
    {
        int frames = _decoder.Decode(packet, _pcm, MAX_FRAME_SIZE);
        var bytes = new byte[frames * CHANNELS * sizeof(float)];
        Buffer.BlockCopy(_pcm, 0, bytes, 0, bytes.Length);
        _buffer.AddSamples(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Reads the decoded audio at RXGain; silence while no packet is waiting.
    /// </summary>
    /// <param name="buffer">The byte array to fill.</param>
    /// <param name="offset">Offset into the byte array.</param>
    /// <param name="count">Number of bytes required.</param>
    /// <returns>Number of bytes written to the byte array.</returns>
    public int Read(byte[] buffer, int offset, int count)
    {
        int read = _buffer.Read(buffer, offset, count);
        var samples = new float[read / sizeof(float)];
        Buffer.BlockCopy(buffer, offset, samples, 0, read);
        float gain = RXGain / 100.0f;
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] *= gain;
        }

        Buffer.BlockCopy(samples, 0, buffer, offset, read);
        return read;
    }
}
