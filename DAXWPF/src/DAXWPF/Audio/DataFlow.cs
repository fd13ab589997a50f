/*
 * Declares the callback signature that delivers a capture provider's float sample packets.
 */
using DAXWPF.Audio;

using SmartSDR.ViewModels;

namespace DAXWPF.Audio
{
	public delegate void StreamDataAvailableHandler(TagCaptureWaveProvider sender, float[] data, int sampleCount);
}
