// Stand-in for FlexLib's USB cables: the cables of the stand-in radio (see Radio.AttachDevices), one class for each kind.
// A change made through a cable is kept and reported back as the radio's status would; no device hangs on a cable, so no
// log lines or passthrough data arrive, and what is written to a cable goes nowhere.
// The IUsb*Cable interfaces are the shape the programs' cable views work with.
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Flex.Smoothlake.FlexLib
{
    public enum SerialStopBits { One, Two }
    public enum SerialDataBits { Seven = 7, Eight = 8 }
    public enum SerialParity { None, Odd, Even, Mark, Space }
    public enum SerialFlowControl { None, RtsCts, XonXoff }
    public enum UsbCableType { None, CAT, Bit, BCD, LDPA, Passthrough }
    public enum UsbCableFreqSource { None, ActiveSlice, TxPanadapter, TxSlice, TxAntenna, RxAntenna, SpecifiedSlice }
    public enum UsbBitCableOutputType { FreqRange, Band }
    public enum BcdCableType { None, Digital, JumperOut1, JumperOut2 }
    public enum LdpaBand { Band2m, Band20_6m }

    public class LogMessageEventArgs : EventArgs
    {
        public LogMessageEventArgs(string message) => Message = message;
        public string Message { get; }
    }

    public interface IUsbCable : INotifyPropertyChanged
    {
        string Name { get; set; }
        string SerialNumber { get; }
        bool Enabled { get; set; }
        bool Present { get; }
        UsbCableType CableType { get; set; }
        bool LoggingEnabled { get; set; }
        event EventHandler<LogMessageEventArgs> LogTextReceived;
        void Remove();
    }

    public interface IUsbSerialCable : IUsbCable
    {
        SerialSpeed Speed { get; set; }
        SerialDataBits DataBits { get; set; }
        SerialParity Parity { get; set; }
        SerialStopBits StopBits { get; set; }
        SerialFlowControl FlowControl { get; set; }
    }

    public interface IUsbPassthroughCable : IUsbSerialCable { }

    public interface IUsbCatCable : IUsbSerialCable
    {
        bool AutoReport { get; set; }
        UsbCableFreqSource Source { get; set; }
        string SelectedRxAnt { get; set; }
        string SelectedTxAnt { get; set; }
        string SelectedSlice { get; set; }
    }

    public interface IUsbBcdCable : IUsbCable
    {
        BcdCableType BcdType { get; set; }
        bool IsActiveHigh { get; set; }
        UsbCableFreqSource Source { get; set; }
        string SelectedRxAnt { get; set; }
        string SelectedTxAnt { get; set; }
        string SelectedSlice { get; set; }
    }

    public interface IUsbLdpaCable : IUsbCable
    {
        LdpaBand Band { get; set; }
        bool IsPreampOn { get; set; }
    }

    // Per-bit settings of a bit cable, indexed by bit number
    public interface IUsbBitCable : IUsbCable
    {
        bool[] BitEnable { get; }
        bool[] BitActiveHigh { get; }
        UsbCableFreqSource[] BitSource { get; }
        UsbBitCableOutputType[] BitOutput { get; }
        string[] BitOrdinalRxAnt { get; }
        string[] BitOrdinalTxAnt { get; }
        string[] BitOrdinalSlice { get; }
        string[] BitBand { get; }
        double[] BitLowFreq { get; }
        double[] BitHighFreq { get; }
        bool[] BitPtt { get; }
        int[] BitPttDelayMs { get; }
        int[] BitTxDelayMs { get; }
        void SetBitEnable(int bit, bool enabled);
        void SetBitActiveHigh(int bit, bool polarity);
        void SetBitSource(int bit, UsbCableFreqSource source);
        void SetBitOutput(int bit, UsbBitCableOutputType output);
        void SetBitSourceRxAnt(int bit, string ant);
        void SetBitSourceTxAnt(int bit, string ant);
        void SetBitSourceSlice(int bit, string slice);
        void SetBitBand(int bit, string band);
        void SetBitFreqRange(int bit, double freqLow, double freqHigh);
        void SetBitPtt(int bit, bool enabled);
        void SetBitPttDelayMs(int bit, int delay);
        void SetBitTxDelayMs(int bit, int delay);
    }

    // The value of a speed is its baud rate
    public enum SerialSpeed { Baud1200 = 1200, Baud2400 = 2400, Baud4800 = 4800, Baud9600 = 9600, Baud19200 = 19200, Baud38400 = 38400, Baud57600 = 57600, Baud115200 = 115200 }

    // A cable of no kind the radio knows
    public class UsbCable : ObservableModel, IUsbCable
    {
        private readonly Radio _radio;
        private readonly UsbCableType _type;

        internal UsbCable(Radio radio, UsbCableType type, string serialNumber, string name)
        {
            _radio = radio;
            _type = type;
            SerialNumber = serialNumber;
            Name = name;
            Enabled = true;
        }

        public string SerialNumber { get; }
        /// <summary>
        /// Present is fixed at true in this stub, so every cable here counts as plugged in, whereas
        /// FlexLib reports from the radio's status whether the cable is actually attached.
        /// </summary>
        public bool Present => true;
        public string Name { get => Get<string>(); set => Set(value); }
        public bool Enabled { get => Get<bool>(); set => Set(value); }
        public bool LoggingEnabled { get => Get<bool>(); set => Set(value); }

        // A cable given another type is reported anew by the radio, as a cable of that kind
        public UsbCableType CableType
        {
            get => _type;
            set
            {
                if (value != _type) _radio.ChangeUsbCableType(this, value);
            }
        }

        public event EventHandler<LogMessageEventArgs> LogTextReceived;

        public void Remove() => _radio.RemoveUsbCable(this);
    }

    public abstract class UsbSerialCable : UsbCable, IUsbSerialCable
    {
        internal UsbSerialCable(Radio radio, UsbCableType type, string serialNumber, string name) : base(radio, type, serialNumber, name)
        {
            Speed = SerialSpeed.Baud9600;   // the programs' own default serial line: 9600 baud, 8 data bits, no parity, 1 stop bit
            DataBits = SerialDataBits.Eight;
        }

        public SerialSpeed Speed { get => Get<SerialSpeed>(); set => Set(value); }
        public SerialDataBits DataBits { get => Get<SerialDataBits>(); set => Set(value); }
        public SerialParity Parity { get => Get<SerialParity>(); set => Set(value); }
        public SerialStopBits StopBits { get => Get<SerialStopBits>(); set => Set(value); }
        public SerialFlowControl FlowControl { get => Get<SerialFlowControl>(); set => Set(value); }
    }

    public class UsbCatCable : UsbSerialCable, IUsbCatCable
    {
        internal UsbCatCable(Radio radio, string serialNumber, string name) : base(radio, UsbCableType.CAT, serialNumber, name) { }

        public bool AutoReport { get => Get<bool>(); set => Set(value); }
        public UsbCableFreqSource Source { get => Get<UsbCableFreqSource>(); set => Set(value); }
        public string SelectedRxAnt { get => Get<string>(); set => Set(value); }
        public string SelectedTxAnt { get => Get<string>(); set => Set(value); }
        public string SelectedSlice { get => Get<string>(); set => Set(value); }
    }

    public class UsbBcdCable : UsbCable, IUsbBcdCable
    {
        internal UsbBcdCable(Radio radio, string serialNumber, string name) : base(radio, UsbCableType.BCD, serialNumber, name) { }

        public BcdCableType BcdType { get => Get<BcdCableType>(); set => Set(value); }
        public bool IsActiveHigh { get => Get<bool>(); set => Set(value); }
        public UsbCableFreqSource Source { get => Get<UsbCableFreqSource>(); set => Set(value); }
        public string SelectedRxAnt { get => Get<string>(); set => Set(value); }
        public string SelectedTxAnt { get => Get<string>(); set => Set(value); }
        public string SelectedSlice { get => Get<string>(); set => Set(value); }
    }

    public class UsbLdpaCable : UsbCable, IUsbLdpaCable
    {
        internal UsbLdpaCable(Radio radio, string serialNumber, string name) : base(radio, UsbCableType.LDPA, serialNumber, name) { }

        public LdpaBand Band { get => Get<LdpaBand>(); set => Set(value); }
        public bool IsPreampOn { get => Get<bool>(); set => Set(value); }
    }

    // Eight bits; each setting asked for is kept and reported back under its array's name
    public class UsbBitCable : UsbCable, IUsbBitCable
    {
        internal UsbBitCable(Radio radio, string serialNumber, string name) : base(radio, UsbCableType.Bit, serialNumber, name) { }

        public bool[] BitEnable { get; } = new bool[8];
        public bool[] BitActiveHigh { get; } = new bool[8];
        public UsbCableFreqSource[] BitSource { get; } = new UsbCableFreqSource[8];
        public UsbBitCableOutputType[] BitOutput { get; } = new UsbBitCableOutputType[8];
        public string[] BitOrdinalRxAnt { get; } = new string[8];
        public string[] BitOrdinalTxAnt { get; } = new string[8];
        public string[] BitOrdinalSlice { get; } = new string[8];
        public string[] BitBand { get; } = new string[8];
        public double[] BitLowFreq { get; } = new double[8];
        public double[] BitHighFreq { get; } = new double[8];
        public bool[] BitPtt { get; } = new bool[8];
        public int[] BitPttDelayMs { get; } = new int[8];
        public int[] BitTxDelayMs { get; } = new int[8];

        private void Put<T>(T[] bits, int bit, T value, [CallerArgumentExpression(nameof(bits))] string name = null)
        {
            bits[bit] = value;
            Raise(name);
        }

        public void SetBitEnable(int bit, bool enabled) => Put(BitEnable, bit, enabled);
        public void SetBitActiveHigh(int bit, bool polarity) => Put(BitActiveHigh, bit, polarity);
        public void SetBitSource(int bit, UsbCableFreqSource source) => Put(BitSource, bit, source);
        public void SetBitOutput(int bit, UsbBitCableOutputType output) => Put(BitOutput, bit, output);
        public void SetBitSourceRxAnt(int bit, string ant) => Put(BitOrdinalRxAnt, bit, ant);
        public void SetBitSourceTxAnt(int bit, string ant) => Put(BitOrdinalTxAnt, bit, ant);
        public void SetBitSourceSlice(int bit, string slice) => Put(BitOrdinalSlice, bit, slice);
        public void SetBitBand(int bit, string band) => Put(BitBand, bit, band);
        public void SetBitPtt(int bit, bool enabled) => Put(BitPtt, bit, enabled);
        public void SetBitPttDelayMs(int bit, int delay) => Put(BitPttDelayMs, bit, delay);
        public void SetBitTxDelayMs(int bit, int delay) => Put(BitTxDelayMs, bit, delay);
        public void SetBitFreqRange(int bit, double freqLow, double freqHigh)
        {
            Put(BitLowFreq, bit, freqLow);
            Put(BitHighFreq, bit, freqHigh);
        }
    }

    public class UsbPassthroughCable : UsbSerialCable, IUsbPassthroughCable
    {
        internal UsbPassthroughCable(Radio radio, string serialNumber, string name) : base(radio, UsbCableType.Passthrough, serialNumber, name) { }

        public event Action<UsbPassthroughCable, byte[]> DataReceived;

        public int SerialSpeedToInt(SerialSpeed speed) => (int)speed;

        // Data for the cable goes to the radio Base64-encoded, and out of the cable (a device, not rebuilt)
        public void WriteBase64(byte[] data)
        {
        }
    }
}
