/*
 * Finds Windows audio endpoints through one shared NAudio device enumerator. It locates DAX
 * receive render devices by channel, the DAX transmit capture device, and the console default. It
 * also picks the first exclusive-mode format a device accepts. Name and format lookups throw
 * rather than return null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace DAXWPF
{
    public static class MMDeviceHelper
    {
        static readonly MMDeviceEnumerator DeviceEnumerator = new MMDeviceEnumerator();

        public static MMDevice GetDaxRxAudioDeviceForChannel(int daxChannel)
        {
            // The channel number goes into the exact friendly name, so channel 2 looks for the
            // name containing "RX 2".
            return GetAudioDeviceWithNameMatching($"DAX RESERVED AUDIO RX {daxChannel} (MiroLix Systems DAX Audio)", DataFlow.Render);
        }

        public static MMDevice GetDaxTxAudioDevice()
        {
            return GetAudioDeviceWithNameMatching("DAX RESERVED AUDIO TX (MiroLix Systems DAX Audio)", DataFlow.Capture);
        }

        public static MMDevice GetAudioDeviceWithNameMatching(string name, DataFlow dataFlow)
        {
            foreach (MMDevice endPoint in DeviceEnumerator.EnumerateAudioEndPoints(dataFlow, DeviceState.Active))
            {
                // Only active endpoints of the given flow are searched, and the friendly name must
                // match exactly, case included.
                if (endPoint.FriendlyName == name)
                    return endPoint;
            }

            throw new Exception("Cannot find DAX device channel");
        }

        public static MMDevice GetDefaultDevice(DataFlow dataFlow)
        {
            return DeviceEnumerator.GetDefaultAudioEndpoint(dataFlow, Role.Console);
        }

        public static WaveFormat FindExclusiveWaveFormat(MMDevice device)
        {
            // Formats are tried in list order, so 44.1 kHz float stereo wins over 48 kHz float.
            // Integer formats are used only if no float format is accepted.
            var listWaveFormatsToCheck = new List<WaveFormat>
            {
                WaveFormat.CreateIeeeFloatWaveFormat(44100, 2),
                WaveFormat.CreateIeeeFloatWaveFormat(48000, 2),
                new WaveFormat(48000, 32, 2),
                new WaveFormat(44100, 32, 2),
                new WaveFormat(48000, 16, 2),
                new WaveFormat(44100, 16, 2)
            };

            foreach (var waveFormat in listWaveFormatsToCheck)
                if (device.AudioClient.IsFormatSupported(AudioClientShareMode.Exclusive, waveFormat))
                    return waveFormat;

            throw new NotSupportedException("Cannot find supported sample rate");

        }
    }
}
