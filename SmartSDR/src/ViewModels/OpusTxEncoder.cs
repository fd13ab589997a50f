using System;
using Concentus;
using Concentus.Enums;
using Flex.Smoothlake.FlexLib;
using NAudio.Wave;

namespace SmartSDR.ViewModels;

/// <summary>
/// Encodes the audio captured from the PC's input device as Opus and sends it on the radio's
/// remote TX stream, one packet for each 10 ms frame.
/// </summary>
public class OpusTxEncoder
{
    private const int SAMPLE_RATE = 24_000;
    private const int CHANNELS = 2;
    private const int FRAME_SIZE = SAMPLE_RATE / 100;
    private const int MAX_PACKET_SIZE = 1275;

    private readonly TXRemoteAudioStream _stream;
    private readonly IOpusEncoder _encoder = OpusCodecFactory.CreateEncoder(SAMPLE_RATE, CHANNELS, OpusApplication.OPUS_APPLICATION_AUDIO);
    private readonly float[] _frame = new float[FRAME_SIZE * CHANNELS];
    private readonly byte[] _packet = new byte[MAX_PACKET_SIZE];
    private int _frameFill;

    /// <summary>
    /// Creates a new instance of OpusTxEncoder.
    /// </summary>
    /// <param name="stream">The radio's remote TX audio stream.</param>
    public OpusTxEncoder(TXRemoteAudioStream stream)
    {
        _stream = stream;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(SAMPLE_RATE, CHANNELS);
    }

    /// <summary>
    /// The format the capture must deliver.
    /// </summary>
    public WaveFormat WaveFormat { get; }

    /// <summary>
    /// Takes captured audio; every full frame is encoded and sent, the rest waits for the next.
    /// </summary>
    /// <param name="buffer">The captured bytes.</param>
    /// <param name="bytesRecorded">Number of bytes captured.</param>
    public void AddSamples(byte[] buffer, int bytesRecorded)
    {
        int samples = bytesRecorded / sizeof(float);
        for (int i = 0; i < samples; i++)
        {
            _frame[_frameFill++] = BitConverter.ToSingle(buffer, i * sizeof(float));
            if (_frameFill < _frame.Length) continue;

            int length = _encoder.Encode(_frame, FRAME_SIZE, _packet, MAX_PACKET_SIZE);
            _stream.AddTXData(_packet.AsSpan(0, length).ToArray());
            _frameFill = 0;
        }
    }
}
