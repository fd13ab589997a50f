/*
 * Takes interleaved stereo float samples and resamples them from the stream rate to the pipe rate
 * when the two differ. It then converts them to 32-bit PCM and hands them to the driver pipe. The
 * rate check and resampling run under the shared resampler lock, and the conversion runs
 * afterwards into reused buffers that only grow.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using NAudio.Dsp;
using NAudio.Wave;

namespace DAXWPF.Audio;

public class TagRenderWaveProvider : TagWaveProvider
{
    private float[] _resampledFloat = [];
    private int[]   _pcmBuffer      = [];

    private const float Pcm32BitScaleFactor = 2147483648f; // 2^31
    private const float MaxFloatInput       = 0.99999994f; // largest float below 1, keeps int32 in range
    private const float MinFloatInput       = -1f;

    // Cached SIMD vectors for SSE2-style float↔int conversions
    private static readonly Vector<float> s_scaleVector = new(Pcm32BitScaleFactor);
    private static readonly Vector<float> s_minVector   = new(MinFloatInput);
    private static readonly Vector<float> s_maxVector   = new(MaxFloatInput);

    public TagRenderWaveProvider(uint lineId, TimeSpan minimumBufferLength) : base(lineId, minimumBufferLength)
    {
    }

    public void AddSamples(float[] buffer)
    {
        // Samples are dropped unless the pipe is running, so nothing queues while it is stopped.
        if (TagPipe?.State != ThinAudioGateway.KsState.Run)
            return;

        // Input is interleaved stereo, so the frame count is half the float count; an odd trailing
        // float is ignored.
        var class32BitFrameCount = buffer.Length / 2;
        bool needsResampling;
        int finalCount;
        // The base class rate setters reconfigure the resampler under this same lock, so rates and
        // resampler state stay consistent here.
        lock (ResamplerLock)
        {
            var inputSampleRate  = StreamSampleRate;
            var outputSampleRate = PipeSampleRate;
            if (inputSampleRate == 0 || outputSampleRate == 0)
                return;
            needsResampling = inputSampleRate != outputSampleRate;
            if (needsResampling)
            {
                // +16 margin covers any rounding overshoot
                var maxOutputFrames = (int)(class32BitFrameCount * (double)outputSampleRate / inputSampleRate) + 16;
                EnsureBufferSizes(maxOutputFrames);

                // buffer always contains exactly class32BitFrameCount stereo frames (callers pack actual data).
                var actualInputFrames = Math.Min(Resampler.ResamplePrepare(class32BitFrameCount, 2, out var inBuffer, out var inBufferOffset), class32BitFrameCount);
                Buffer.BlockCopy(buffer, 0, inBuffer, inBufferOffset * sizeof(float), actualInputFrames * 2 * sizeof(float));
                // ResampleOut returns frames, so multiplying by two gives the float count to
                // convert and send.
                finalCount = Resampler.ResampleOut(_resampledFloat, 0, actualInputFrames, maxOutputFrames, 2) * 2;
            }
            else
            {
                // Passthrough still needs the PCM buffer sized for the whole input.
                EnsureBufferSizes(class32BitFrameCount);
                finalCount = class32BitFrameCount * 2;
            }
        }
        var floatBuffer = needsResampling ? _resampledFloat : buffer;
        ConvertFloatToPcm32(floatBuffer, _pcmBuffer, finalCount);

        TagPipe?.AddSamples(_pcmBuffer, finalCount);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void EnsureBufferSizes(int maxFrames)
    {
        // Both buffers are sized in samples, two per frame.
        var sampleCount = maxFrames * 2;
        if (_resampledFloat.Length < sampleCount) _resampledFloat = new float[sampleCount];
        if (_pcmBuffer.Length      < sampleCount) _pcmBuffer      = new int[sampleCount];
    }

    internal static void ConvertFloatToPcm32(float[] source, int[] destination, int sampleCount)
    {
        var width = Vector<float>.Count;
        var i = 0;
        // The vector loop covers whole blocks of Vector<float>.Count samples, and the scalar loop
        // finishes the remainder with the same clamp.
        for (; i <= sampleCount - width; i += width)
        {
            // Float32 to Int32 conversion with ensuring valid value limits
            var vec = new Vector<float>(source, i);
            // Clamping before scaling keeps every product in int range: 0.5 becomes 1073741824, -1
            // becomes int.MinValue, and 1.0 clamps to 2147483520.
            Vector.ConvertToInt32(Vector.Max(s_minVector, Vector.Min(s_maxVector, vec)) * s_scaleVector)
                  .CopyTo(destination, i);
        }
        for (; i < sampleCount; i++)
            destination[i] = (int)(Math.Clamp(source[i], MinFloatInput, MaxFloatInput) * Pcm32BitScaleFactor);
    }
}
