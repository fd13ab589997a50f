using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NAudio.Dsp;
using NAudio.Wave;
using ThinAudioGateway;

namespace DAXWPF.Audio;

/// <summary>
/// Receives audio packets from the pipe, converts them to float, resamples from the pipe rate to
/// the stream rate when the two differ, and raises DataAvailable with fixed packets of 128 stereo
/// frames (256 samples).
/// </summary>
public class TagCaptureWaveProvider : TagWaveProvider
{
    private float[] _convertBuffer = [];
    private float[] _resampledBuffer = [];
    /// <summary>
    /// Number of samples already held in _packetBuffer. A partial packet carries over to the next
    /// pipe callback, so between calls this stays in the range 0 to SamplesPerPacket - 1.
    /// </summary>
    private int _packetPos;
    /// <summary>
    /// The same array is passed to every DataAvailable call and is refilled right after it, so a
    /// handler that keeps samples must copy them.
    /// </summary>
    private readonly float[] _packetBuffer = new float[FramesPerPacket * NumChannels];

    /// <summary>
    /// Dividing by 32768 maps short.MinValue to exactly -1.0 and short.MaxValue to just below 1.0.
    /// </summary>
    private const float Pcm16BitScaleFactor = short.MaxValue + 1f;
    /// <summary>
    /// Dividing by 2^31 gives int.MinValue exactly -1.0, keeping the same range as the 16-bit path.
    /// </summary>
    private const float Pcm32BitScaleFactor = 2147483648f;
    private const int FramesPerPacket = 128;
    private const int SamplesPerPacket = FramesPerPacket * NumChannels;
    private const float InvScale32 = 1f / Pcm32BitScaleFactor;
    private const float InvScale16 = 1f / Pcm16BitScaleFactor;

    // Cached SIMD vectors for SSE2-style float↔int conversions
    private static readonly Vector<float> s_invScale32 = new(InvScale32);
    private static readonly Vector<float> s_invScale16 = new(InvScale16);

    /// <summary> Raised for every full packet of float samples </summary>
    public event StreamDataAvailableHandler DataAvailable;

    public TagCaptureWaveProvider(uint lineId, TimeSpan minimumBufferLength) : base(lineId, minimumBufferLength)
    {
        // subscribe to the pipe's audio packet event
        if (TagPipe != null)
            TagPipe.DataAvailable += Pipe_DataAvailable;
    }

    protected override void ReleaseUnmanagedResources()
    {
        // unsubscribe from the pipe's audio packet event
        if (TagPipe != null)
            TagPipe.DataAvailable -= Pipe_DataAvailable;

        base.ReleaseUnmanagedResources();
    }

    /// <summary>
    /// Capture runs from pipe to stream, so the rates are reversed compared with the base class.
    /// The setters call this while already holding ResamplerLock, and Monitor locks are reentrant.
    /// </summary>
    protected override void UpdateResamplerRates()
    {
        if (PipeSampleRate > 0 && StreamSampleRate > 0)
        {
            lock (ResamplerLock)
            {
                Resampler.SetRates(PipeSampleRate, StreamSampleRate);
            }
        }
    }

    private void Pipe_DataAvailable(Pipe sender, ReadOnlySpan<byte> data, int bitsPerSample, int frames)
    {
        // Packets are interleaved stereo, so each frame holds two samples.
        var inputSampleCount = frames * 2;

        // instances where the device sample rate and negotiated sample rate don't match, resample
        if (PipeSampleRate != StreamSampleRate && PipeSampleRate > 0 && StreamSampleRate > 0)
        {
            // +16 margin covers any rounding overshoot
            var maxOutputFrames = (int)(frames * (double)StreamSampleRate / PipeSampleRate) + 16;
            // For example, 480 frames going from 48000 to 24000 gives 240 + 16 = 256 frames, which
            // is 512 floats.
            EnsureResampledBuffer(maxOutputFrames * 2);

            // WdlResampler manages an internal ring buffer across calls.
            // ResamplePrepare returns the current write offset (WantInBufSamples) into that ring
            // as inBuffer, and WdlResampler_Filter2X guarantees outBufOffset + outRequested ≤
            // output_buffer_size for the chosen upratio — so our _resampledBuffer is always large
            // enough regardless of how many samples the resampler is holding from earlier calls.
            int outputFrames;
            lock (ResamplerLock)
            {
                // The resampler may ask for fewer frames than arrived. Capping at frames keeps the
                // conversion from reading past this packet's data.
                var actualInputFrames = Math.Min(Resampler.ResamplePrepare(frames, NumChannels, out var inBuffer, out var inBufferOffset), frames);
                var actualInputSamples = actualInputFrames * 2;
                var inputOffset = inBufferOffset;
                switch (bitsPerSample)
                {
                    case 16:
                        ConvertPcm16ToFloat(data, inBuffer, inputOffset, actualInputSamples);
                        break;
                    case 32:
                        ConvertPcm32ToFloat(data, inBuffer, inputOffset, actualInputSamples);
                        break;
                    // Returning here for an unsupported bit depth drops the packet, and leaving
                    // the block releases the lock.
                    default:
                        return;
                }
                outputFrames = Resampler.ResampleOut(_resampledBuffer, 0, actualInputFrames, maxOutputFrames, NumChannels);
            }
            var inputSamples     = _resampledBuffer;
            // From here on the count is of output samples, not the samples that came from the
            // pipe.
            inputSampleCount = outputFrames * 2;
            AccumulateAndFire(inputSamples, inputSampleCount);
        }
        else
        {
            // No resampling required
            EnsureConvertBuffer(inputSampleCount);
            switch (bitsPerSample)
            {
                case 16:
                    ConvertPcm16ToFloat(data, _convertBuffer, 0, inputSampleCount);
                    break;
                case 32:
                    ConvertPcm32ToFloat(data, _convertBuffer, 0, inputSampleCount);
                    break;
                default:
                    return;
            }
            var inputSamples = _convertBuffer;
            AccumulateAndFire(inputSamples, inputSampleCount);
        }
    }

    /// <summary>
    /// Collects the float samples into fixed size packets and raises DataAvailable for each full packet
    /// </summary>
    /// <param name="samples">The float samples</param>
    /// <param name="sampleCount">The number of samples to use</param>
    private void AccumulateAndFire(float[] samples, int sampleCount)
    {
        // For example, with _packetPos at 200 and 100 new samples, 56 fill and fire the packet,
        // and the remaining 44 start the next one.
        var srcOffset = 0;
        while (srcOffset < sampleCount)
        {
            var copyLen = Math.Min(SamplesPerPacket - _packetPos, sampleCount - srcOffset);
            // BlockCopy works with byte offsets, so every count is scaled by sizeof(float).
            Buffer.BlockCopy(samples, srcOffset * sizeof(float), _packetBuffer, _packetPos * sizeof(float), copyLen * sizeof(float));
            _packetPos  += copyLen;
            srcOffset += copyLen;
            if (_packetPos < SamplesPerPacket)
                continue;
            DataAvailable?.Invoke(this, _packetBuffer, SamplesPerPacket);
            _packetPos = 0;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void EnsureConvertBuffer(int sampleCount)
    {
        // The buffer only ever grows. Old contents are overwritten before being read.
        if (_convertBuffer.Length < sampleCount)
            _convertBuffer = new float[sampleCount];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void EnsureResampledBuffer(int sampleCount)
    {
        if (_resampledBuffer.Length < sampleCount)
            _resampledBuffer = new float[sampleCount];
    }

    // ReadOnlySpan<byte> data is positioned at sample 0 of THIS batch only.
    internal static void ConvertPcm32ToFloat(ReadOnlySpan<byte> source, float[] destination, int destOffset, int sampleCount)
    {
        // Reads the bytes as int32 in machine byte order. The source must hold at least
        // sampleCount samples, and the destination must have room from destOffset onward.
        var srcInts = MemoryMarshal.Cast<byte, int>(source);
        var width   = Vector<int>.Count;
        var i        = 0;
        // Handles whole vectors only; the scalar loop after it takes the rest. For example, with a
        // width of 8 and 21 samples, 16 are vectorised and 5 are scalar.
        for (; i <= sampleCount - width; i += width)
        {
            var ints  = new Vector<int>(srcInts.Slice(i, width));
            (Vector.ConvertToSingle(ints) * s_invScale32).CopyTo(destination, destOffset + i);
        }
        for (; i < sampleCount; i++)
            destination[destOffset + i] = srcInts[i] * InvScale32;
    }

    // ReadOnlySpan<byte> data is positioned at sample 0 of THIS batch only.
    internal static void ConvertPcm16ToFloat(ReadOnlySpan<byte> source, float[] destination, int destOffset, int sampleCount)
    {
        var srcShorts = MemoryMarshal.Cast<byte, short>(source);
        // A short vector has twice the lanes of an int vector, so widening yields two int vectors.
        // The high half is written Vector<int>.Count floats later.
        var width      = Vector<short>.Count; // Vector<int>.Count * 2
        var i           = 0;
        for (; i <= sampleCount - width; i += width)
        {
            var shorts = new Vector<short>(srcShorts.Slice(i, width));
            // Widen sign-extends each short to int32 before the float conversion.
            Vector.Widen(shorts, out var lo16, out var hi16);
            var loF = Vector.ConvertToSingle(lo16) * s_invScale16;
            var hiF = Vector.ConvertToSingle(hi16) * s_invScale16;
            loF.CopyTo(destination, destOffset + i);
            hiF.CopyTo(destination, destOffset + i + Vector<int>.Count);
        }
        for (; i < sampleCount; i++)
            destination[destOffset + i] = srcShorts[i] * InvScale16;
    }
}
