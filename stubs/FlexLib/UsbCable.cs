// Stand-in for FlexLib's USB cables: cables are plugged into the device, so the stand-in radio reports none of its own.
using System;
using System.Collections.Generic;

namespace Flex.Smoothlake.FlexLib
{
    public enum SerialStopBits { One, Two }

    // The value of a speed is its baud rate
    public enum SerialSpeed { Baud9600 = 9600 }

    public class UsbCable : ObservableModel
    {
        public string SerialNumber { get => Get<string>(); set => Set(value); }
        public bool Enabled { get => Get<bool>(); set => Set(value); }
    }

    public class UsbPassthroughCable : UsbCable
    {
        private readonly List<string> _written = new List<string>();

        public UsbPassthroughCable() => Speed = SerialSpeed.Baud9600;   // the programs' own default serial speed

        public SerialSpeed Speed { get => Get<SerialSpeed>(); set => Set(value); }
        public SerialStopBits StopBits { get => Get<SerialStopBits>(); set => Set(value); }

        public event Action<UsbPassthroughCable, byte[]> DataReceived;

        public int SerialSpeedToInt(SerialSpeed speed) => (int)speed;

        // Data for the cable goes to the radio Base64-encoded
        public void WriteBase64(byte[] data)
        {
            lock (_written) _written.Add(Convert.ToBase64String(data));
        }
    }
}
