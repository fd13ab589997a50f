// Stand-in for FlexLib's USB cables: cables are plugged into the device, so the stand-in radio reports none of its own.
// The IUsb*Cable interfaces are the shape the programs' cable views work with.
using System;
using System.ComponentModel;

namespace Flex.Smoothlake.FlexLib
{
    public enum SerialStopBits { One, Two }
    public enum SerialDataBits { }
    public enum SerialParity { }
    public enum SerialFlowControl { }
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
    public enum SerialSpeed { Baud9600 = 9600 }

    public class UsbCable : ObservableModel
    {
        public string SerialNumber { get => Get<string>(); set => Set(value); }
        public bool Enabled { get => Get<bool>(); set => Set(value); }
    }

    public class UsbPassthroughCable : UsbCable
    {
        public UsbPassthroughCable() => Speed = SerialSpeed.Baud9600;   // the programs' own default serial speed

        public SerialSpeed Speed { get => Get<SerialSpeed>(); set => Set(value); }
        public SerialStopBits StopBits { get => Get<SerialStopBits>(); set => Set(value); }

        public event Action<UsbPassthroughCable, byte[]> DataReceived;

        public int SerialSpeedToInt(SerialSpeed speed) => (int)speed;

        // Data for the cable goes to the radio Base64-encoded, and out of the cable (a device, not rebuilt)
        public void WriteBase64(byte[] data)
        {
        }
    }
}
