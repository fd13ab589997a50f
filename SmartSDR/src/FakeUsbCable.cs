/*
 * Three cable classes implement IUsbBitCable, IUsbCatCable and IUsbPassthroughCable on top of
 * FakeUsbCable, and each constructor fills them with fixed values. When raisePropertyTest is true,
 * the constructor also starts a background loop that runs without end, once a second. Each pass
 * renames the cable with random text, flips Enabled and the present flag, changes some values, and
 * raises PropertyChanged for them, so bound views get a steady stream of updates. The bit cable
 * keeps its per-bit settings in eight-element arrays and hands out the arrays themselves.
 */
using Flex.Smoothlake.FlexLib;
using SmartSDR.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SmartSDR
{
    /// <summary>
    /// Each per-bit array is indexed by bit number 0 to 7.
    /// </summary>
    public class FakeUsbBitCable : FakeUsbCable, IUsbBitCable
    {
        private bool[] _bitActiveHigh = new bool[8];
        private string[] _bitBand = new string[8];
        private double[] _bitHighFreq = new double[8];
        private double[] _bitLowFreq = new double[8];
        private string[] _bitOrdinalRxAnt = new string[8];
        private string[] _bitOrdinalTxAnt = new string[8];
        private UsbBitCableOutputType[] _bitOutput = new UsbBitCableOutputType[8];
        private UsbCableFreqSource[] _bitSource = new UsbCableFreqSource[8];
        private bool[] _isPttEnabled = new bool[8];
        private int[] _pttDelayMs = new int[8];
        /// <summary>
        /// Unlike the other arrays, _txDelayMs and _bitEnable are not replaced in the constructor,
        /// so they start as all 0 and all false.
        /// </summary>
        private int[] _txDelayMs = new int[8];
        private bool[] _bitEnable = new bool[8];

        public FakeUsbBitCable(bool raisePropertyTest)
        {
            CableType = UsbCableType.Bit;
            Name = "Fake Bit Cable";
            // All three classes in this file set the same serial number string.
            this._serialNumber = "asigjabitasdf";
            _bitSource = new UsbCableFreqSource[8] { UsbCableFreqSource.Auto, UsbCableFreqSource.Slice, UsbCableFreqSource.XCVR, UsbCableFreqSource.Radio, UsbCableFreqSource.Radio, UsbCableFreqSource.Manual, UsbCableFreqSource.CatCable, UsbCableFreqSource.Auto };
            _bitOutput = new UsbBitCableOutputType[8] { UsbBitCableOutputType.Disable, UsbBitCableOutputType.Open_Collector, UsbBitCableOutputType.Open_Collector, UsbBitCableOutputType.Open_Collector, UsbBitCableOutputType.Open_Collector, UsbBitCableOutputType.Disable, UsbBitCableOutputType.Open_Collector, UsbBitCableOutputType.Disable };
            _bitActiveHigh = new bool[8] { true, false, true, false, true, false, true, false };
            _bitOrdinalRxAnt = new string[8] { "ANT1", "ANT2", "RX A", "RX B", "XVTR", "ANT1", "ANT2", "XVTR" };
            _bitOrdinalTxAnt = new string[8] { "ANT1", "ANT2", "XVTR", "ANT1", "ANT2", "XVTR", "ANT1", "ANT2" };
            BitOrdinalSlice = new string[8] { "A", "B", "C", "D", "A", "B", "C", "D" };
            _bitHighFreq = new double[8] { 144, 144.1, 144.2, 144.3, 144.4, 144.5, 144.6, 144.7 };
            _bitLowFreq = new double[8] { 1030, 1030, 1030, 1030, 1030, 1030, 1030, 1030 };
            _bitBand = new string[8] { "160", "80", "40", "20", "10", "6", "160", "40" };
            _isPttEnabled = new bool[8] { true, false, true, false, true, false, true, false };
            _pttDelayMs = new int[8] { 100, 200, 300, 400, 500, 600, 700, 8000 };

            if (raisePropertyTest)
            {
                // The lambda captures i, so it persists across passes and walks the indexes 0 to
                // 7.
                int i = 0;
                // The loop has no exit and runs on a background task, so PropertyChanged is raised
                // away from the UI thread.
                Task.Factory.StartNew(() =>
                {
                    for (; ; )
                    {
                        Name = GetRandomString(8);

                        // Enabled is set through its property, while _present is written directly
                        // and then announced by name.
                        Enabled = !_enabled;

                        _present = !_present;
                        RaisePropertyChanged("Present");

                        // After eight passes i reaches 8 and is reset before any array is indexed,
                        // so every index stays within 0 to 7.
                        if (i > 7) i = 0;

                        // Slots 0 and 7 take entry i. For example, at i = 2 both become XCVR. At i
                        // = 7 they copy slot 7, which already holds the i = 6 value CatCable, so
                        // after the first cycle the ends follow entries 1 to 6.
                        _bitSource[0] = _bitSource[i];
                        _bitSource[7] = _bitSource[i];
                        RaisePropertyChanged("BitSource");

                        _bitOutput[0] = _bitOutput[i];
                        _bitOutput[7] = _bitOutput[i];
                        RaisePropertyChanged("BitOutput");

                        // These two polarities flip on every pass.
                        _bitActiveHigh[0] = !_bitActiveHigh[0];
                        _bitActiveHigh[7] = !_bitActiveHigh[7];
                        RaisePropertyChanged("BitActiveHigh");

                        // Only slot 2 changes; at i = 2 it copies itself and stays the same.
                        _bitOrdinalRxAnt[2] = _bitOrdinalRxAnt[i];
                        RaisePropertyChanged("BitOrdinalRxAnt");

                        _bitOrdinalTxAnt[3] = _bitOrdinalTxAnt[i];
                        RaisePropertyChanged("BitOrdinalTxAnt");

                        // Each pass adds one millionth, so after 10 passes slot 0 reads roughly
                        // 144.00001.
                        _bitHighFreq[0] += 0.000001;
                        _bitHighFreq[7] += 0.000001;
                        RaisePropertyChanged("BitHighFreq");

                        _bitLowFreq[0] += 0.000001;
                        _bitLowFreq[7] += 0.000001;
                        RaisePropertyChanged("BitLowFreq");

                        _bitBand[0] = _bitBand[i];
                        _bitBand[7] = _bitBand[i];
                        RaisePropertyChanged("BitBand");

                        _isPttEnabled[0] = !_isPttEnabled[0];
                        // Slot 7 is set to the opposite of the slot 0 value just toggled, so the
                        // two differ after every pass.
                        _isPttEnabled[7] = !_isPttEnabled[0];
                        // The string passed to RaisePropertyChanged must match the property name,
                        // here BitPtt, for bindings to refresh.
                        RaisePropertyChanged("BitPtt");

                        _pttDelayMs[0]++;
                        RaisePropertyChanged("BitPttDelayMs");

                        _txDelayMs[0]++;
                        RaisePropertyChanged("BitTxDelayMs");
                        i++;
                        // The one-second sleep sets the pace of every update in the loop.
                        Thread.Sleep(1000);
                    }
                });
            }
        }

        /// <summary>
        /// One Random is shared by every instance of this class; each class in the file has its
        /// own.
        /// </summary>
        private static Random random = new Random();
        private string GetRandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // The string is built by picking length characters at random from the 36 letters and
            // digits, for example eight for a cable name.
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// The getters here and below return the field arrays themselves, so callers see the loop's
        /// later writes and can also write into them.
        /// </summary>
        public bool[] BitActiveHigh
        {
            get
            {
                return _bitActiveHigh;
            }
        }

        public string[] BitBand
        {
            get
            {
                return _bitBand;
            }
        }

        public double[] BitHighFreq
        {
            get
            {
                return _bitHighFreq;
            }
        }

        public double[] BitLowFreq
        {
            get
            {
                return _bitLowFreq;
            }
        }

        public string[] BitOrdinalRxAnt
        {
            get
            {
                return _bitOrdinalRxAnt;
            }
        }

        public string[] BitOrdinalTxAnt
        {
            get
            {
                return _bitOrdinalTxAnt;
            }
        }

        public UsbBitCableOutputType[] BitOutput
        {
            get
            {
                return _bitOutput;
            }
        }

        public UsbCableFreqSource[] BitSource
        {
            get
            {
                return _bitSource;
            }
        }

        public void SetBitActiveHigh(int bit, bool polarity)
        {
           
        }

        public void SetBitFreqRange(int bit, double freqLow, double FreqHigh)
        {
           
        }

        public void SetBitBand(int bit, string band)
        {
           
        }

        public void SetBitLowFreq(int bit, double freq)
        {
          
        }

        public void SetBitSourceRxAnt(int bit, string ant)
        {
           
        }

        public void SetBitSourceTxAnt(int bit, string ant)
        {
           
        }

        public void SetBitOutput(int bit, UsbBitCableOutputType output)
        {
            
        }

        public void SetBitSource(int bit, UsbCableFreqSource source)
        {
           
        }

        public UsbBitCableOutputType StringToUsbBitCableOutputType(string s)
        {
            return UsbBitCableOutputType.Disable;
        }

        public string UsbBitCableOutputTypeToString(UsbBitCableOutputType output)
        {
            return "";
        }

        public bool[] BitPtt
        {
            get
            {
                return _isPttEnabled;
            }
        }
        public int[] BitPttDelayMs
        {
            get
            {
                return _pttDelayMs;
            }
        }

        public int[] BitTxDelayMs
        {
            get
            {
                return _txDelayMs;
            }
        }

        public void SetBitPttDelayMs(int bit, int delay)
        {
            
        }

        public void SetBitTxDelayMs(int bit, int delay)
        {
        }

        public void SetBitPtt(int bit, bool enabled)
        {
        }

        internal override void ParseStatus(string s) { return; }

        public void SetBitSourceSlice(int _number, string sliceIndex)
        { return; }

        /// <summary>
        /// The constructor fills this with eight slice letters, and the loop never changes it.
        /// </summary>
        public string[] BitOrdinalSlice { get; set; }

        public void SetBitEnable(int bit, bool enabled)
        { return; }

        public bool[] BitEnable {
            get { return _bitEnable; }
        }
    }

    /// <summary>
    /// This CAT cable starts with the XCVR source and no antennas selected until the loop runs.
    /// </summary>
    class FakeUsbCatCable : FakeUsbCable, IUsbCatCable
    {
        private UsbCableFreqSource _source = UsbCableFreqSource.XCVR;
        private string _selectedRxAnt;
        private string _selectedTxAnt;
        private bool _autoReport;

        public FakeUsbCatCable(bool raisePropertyTest)
        {
            CableType = UsbCableType.CAT;
            Name = "Fake CAT Cable";
            this._serialNumber = "asigjabitasdf";

            if (raisePropertyTest)
            {
                int i = 0;
                // The loop alternates between these two antennas, starting with ANT2.
                List<string> antennas = new List<string>
                {
                    "ANT2",
                    "ANT1",
                };

                Task.Factory.StartNew(() =>
                {
                    for (; ; )
                    {
                        Name = GetRandomString(8);

                        Enabled = !_enabled;

                        _present = !_present;
                        RaisePropertyChanged("Present");

                        // AutoReport flips on each pass without going through its setter, so it is
                        // announced here by name.
                        _autoReport = !_autoReport;
                        RaisePropertyChanged("AutoReport");

                        // The index wraps once it reaches the list count, 2, so selections go
                        // ANT2, ANT1, ANT2 and so on.
                        if (i >= antennas.Count) i = 0;
                        // These go through the setters, which raise their own notifications, and
                        // both ends always hold the same antenna after a pass.
                        SelectedRxAnt = antennas[i];
                        SelectedTxAnt = antennas[i];
                        i++;

                        Thread.Sleep(1000);
                    }
                });
            }
        }

        private static Random random = new Random();
        private string GetRandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// Each setter raises PropertyChanged even when the new value equals the old one.
        /// </summary>
        public UsbCableFreqSource Source
        {
            get { return _source; }
            set { _source = value; RaisePropertyChanged("Source"); }
        }

        public string SelectedRxAnt
        {
            get { return _selectedRxAnt; }
            set { _selectedRxAnt = value; RaisePropertyChanged("SelectedRxAnt"); }
        }

        public string SelectedTxAnt
        {
            get { return _selectedTxAnt; }
            set { _selectedTxAnt = value; RaisePropertyChanged("SelectedTxAnt"); }
        }

        public bool AutoReport
        {
            get { return _autoReport; }
            set { _autoReport = value; RaisePropertyChanged("AutoReport"); }
        }

        internal override void ParseStatus(string s)
        { return; }

        /// <summary>
        /// The serial settings and SelectedSlice are plain auto-properties that raise no change
        /// notification.
        /// </summary>
        public SerialDataBits DataBits {get;set;}

        public SerialSpeed Speed{ get; set;}

        public SerialParity Parity{ get; set;}

        public SerialFlowControl FlowControl{ get; set;}

        public SerialStopBits StopBits{ get; set;}

        public string SelectedSlice { get; set; }
    }

    /// <summary>
    /// The passthrough cable's loop changes only the name, Enabled and the present flag.
    /// </summary>
    class FakeUsbPassthroughCable : FakeUsbCable, IUsbPassthroughCable
    {
        public FakeUsbPassthroughCable(bool raisePropertyTest)
        {
            CableType = UsbCableType.Passthrough;
            Name = "Fake Passthrough Cable";
            this._serialNumber = "asigjabitasdf";

            if (raisePropertyTest)
            {
                Task.Factory.StartNew(() =>
                {
                    for (; ; )
                    {
                        Name = GetRandomString(8);

                        Enabled = !_enabled;

                        _present = !_present;
                        RaisePropertyChanged("Present");

                        Thread.Sleep(1000);
                    }
                });
            }
        }

        private static Random random = new Random();
        private string GetRandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        internal override void ParseStatus(string s) { return; }

        public SerialDataBits DataBits {get;set;}

        public SerialSpeed Speed {get;set;}

        public SerialParity Parity {get;set;}

        public SerialFlowControl FlowControl {get;set;}

        public SerialStopBits StopBits {get;set;}

        /// <summary>
        /// rxData and txData are plain auto-properties with no change notification.
        /// </summary>
        public string rxData {get;set;}

        public string txData{get;set;}
    }
}
