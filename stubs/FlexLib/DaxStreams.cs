// Stand-in for FlexLib's DAX audio/IQ streams: the radio keeps them in memory; no audio flows without a device.
using System;
using System.ComponentModel;
using Flex.Smoothlake.FlexLib.Interface;

namespace Flex.Smoothlake.FlexLib.Interface
{
    public interface IDaxRxStream : INotifyPropertyChanged
    {
        event Action<RXAudioStream, float[]> DataReady;
        double BytesPerSecFromRadio { get; }
        int ErrorCount { get; }
        int TotalCount { get; }
    }

    public interface IDaxTxStream : INotifyPropertyChanged
    {
        bool Transmit { get; set; }
        void AddTXData(float[] data, bool sendReducedBW);
    }
}

namespace Flex.Smoothlake.FlexLib
{
    // A stream from the radio to this client
    public class RXAudioStream : ObservableModel, IDaxRxStream
    {
        private readonly Radio _radio;

        internal RXAudioStream(Radio radio)
        {
            _radio = radio;
            ClientHandle = radio.ClientHandle;
        }

        /// <summary>
        /// Never raised in this stub, so subscribers get no samples, unlike FlexLib, which raises
        /// it as audio arrives from the radio.
        /// </summary>
        public event Action<RXAudioStream, float[]> DataReady;
        public uint ClientHandle { get => Get<uint>(); private set => Set(value); }
        public int SampleRate { get => Get<int>(); set => Set(value); }
        public int RXGain { get => Get<int>(); set => Set(value); }
        public double BytesPerSecFromRadio => Get<double>();
        public int ErrorCount => Get<int>();
        public int TotalCount => Get<int>();

        public void Close() => _radio.CloseStream(this);
    }

    public class DAXRXAudioStream : RXAudioStream
    {
        internal DAXRXAudioStream(Radio radio) : base(radio) { }
        public int DAXChannel { get => Get<int>(); internal set => Set(value); }
    }

    public class DAXMICAudioStream : RXAudioStream
    {
        internal DAXMICAudioStream(Radio radio) : base(radio) { }
        public bool RadioAck { get => Get<bool>(); internal set => Set(value); }
    }

    public class DAXIQStream : RXAudioStream
    {
        internal DAXIQStream(Radio radio) : base(radio) { }
        public int DAXIQChannel { get => Get<int>(); internal set => Set(value); }
    }

    // A stream from this client to the radio
    public class DAXTXAudioStream : ObservableModel, IDaxTxStream
    {
        private readonly Radio _radio;

        internal DAXTXAudioStream(Radio radio)
        {
            _radio = radio;
            ClientHandle = radio.ClientHandle;
        }

        public uint ClientHandle { get => Get<uint>(); private set => Set(value); }
        /// <summary>
        /// Setting this only stores the flag, and AddTXData below drops its samples, whereas
        /// FlexLib sends them on to the radio.
        /// </summary>
        public bool Transmit { get => Get<bool>(); set => Set(value); }

        // The radio takes the samples and transmits them (a device, not rebuilt)
        public void AddTXData(float[] data, bool sendReducedBW)
        {
        }

        public void Close() => _radio.CloseStream(this);
    }
}
