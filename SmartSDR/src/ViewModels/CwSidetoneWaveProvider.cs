using System;
using FlexCW;
using NAudio.Wave;

namespace SmartSDR.ViewModels;

/// <summary>
/// A wave provider for the CW sidetone audio.
/// </summary>
public class CwSidetoneWaveProvider : IWaveProvider
{
    private readonly RadioViewModel _radioViewModel;

    /// <summary>
    /// Creates a new instance of CwSidetoneWaveProvider.
    /// </summary>
    /// <param name="radioViewModel">The RadioViewModel.</param>
    public CwSidetoneWaveProvider(RadioViewModel radioViewModel)
    {
        _radioViewModel = radioViewModel;
        // Samples are 32-bit floats in two channels at 24 kHz, so each stereo frame is 8 bytes.
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(24_000, 2);
    }

    /// <summary>
    /// Gets the wave format.
    /// </summary>
    public WaveFormat WaveFormat { get; }

    /// <summary>
    /// Reads from the buffer, filling it with audio data.
    /// </summary>
    /// <param name="buffer">The byte array to fill.</param>
    /// <param name="offset">Offset into the byte array.</param>
    /// <param name="count">Number of bytes required.</param>
    /// <returns>Number of bytes written to the byte array.</returns>
    public int Read(byte[] buffer, int offset, int count)
    {
        // Bytes to floats: a 4096-byte request gives 1024 floats, or 512 stereo frames.
        int num = count / 4;
        var samples = new float[num];
        // This runs before the sidetone check, so the synth is advanced whether or not the output
        // is muted.
        CWSynth.Advance(samples, (uint)num, CWSensorItem.GetCurrentTime());
        if (!_radioViewModel.CWSidetone)
        {
            // While muted, the buffer is filled with silence and the full count is still reported.
            Array.Clear(buffer, 0, count);
            return count;
        }

        for (int i = 0; i < num; i++)
        {
            samples[i] *= CWSynth.Gain;
        }

        Buffer.BlockCopy(samples, 0, buffer, 0, count);
        return count;
    }
}
