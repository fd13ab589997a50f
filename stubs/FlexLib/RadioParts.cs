// Stand-in for FlexLib's Slice, GUIClient, Spot, Panadapter and Waterfall: in-memory state, no device.
using System;
using System.Collections.Generic;

namespace Flex.Smoothlake.FlexLib
{
    public class Slice : MeterOwner<Slice>
    {
        internal Slice(Radio radio)
        {
            Radio = radio;
            AddMeter(new Meter("LEVEL", MeterUnits.Dbm, -150, 20));   // the signal level the slice receives
        }

        public Radio Radio { get; }
        public Panadapter Panadapter { get => Get<Panadapter>(); internal set => Set(value); }
        public string Letter { get => Get<string>(); internal set => Set(value); }
        public uint ClientHandle { get => Get<uint>(); internal set => Set(value); }
        public int DAXChannel { get => Get<int>(); set => Set(value); }
        public int SampleRate { get => Get<int>(); set => Set(value); }
        public bool Mute { get => Get<bool>(); set => Set(value); }
        public int AudioPan { get => Get<int>(); set => Set(value); }
        public int AudioGain { get => Get<int>(); set => Set(value); }
        public double Freq { get => Get<double>(); set => Set(value); }
        public string DemodMode { get => Get<string>(); set => Set(value); }
        public string ChainMode { get => Get<string>(); set => Set(value); }
        public List<string> ModeList { get; } = new List<string> { "LSB", "USB", "AM", "SAM", "CW", "DIGL", "DIGU", "FM", "NFM", "DFM", "RTTY" };
        public int FilterLow { get => Get<int>(); set => Set(value); }
        public int FilterHigh { get => Get<int>(); set => Set(value); }
        public bool RITOn { get => Get<bool>(); set => Set(value); }
        public int RITFreq { get => Get<int>(); set => Set(value); }
        public bool XITOn { get => Get<bool>(); set => Set(value); }
        public int XITFreq { get => Get<int>(); set => Set(value); }
        public int RTTYMark { get => Get<int>(); set => Set(value); }
        public int RTTYShift { get => Get<int>(); set => Set(value); }
        public int DIGLOffset { get => Get<int>(); set => Set(value); }
        public int DIGUOffset { get => Get<int>(); set => Set(value); }
        public int AGCLevel { get => Get<int>(); set => Set(value); }
        public string AGCMode { get => Get<string>(); set => Set(value); }
        public string RXAnt { get => Get<string>(); set => Set(value); }
        public string TXAnt { get => Get<string>(); set => Set(value); }
        public bool NROn { get => Get<bool>(); set => Set(value); }
        public bool NBOn { get => Get<bool>(); set => Set(value); }
        public bool ANFOn { get => Get<bool>(); set => Set(value); }
        public bool APFOn { get => Get<bool>(); set => Set(value); }
        public int APFLevel { get => Get<int>(); set => Set(value); }
        public bool SquelchOn { get => Get<bool>(); set => Set(value); }
        public int SquelchLevel { get => Get<int>(); set => Set(value); }
        public bool Lock { get => Get<bool>(); set => Set(value); }
        public int[] TuneStepList { get; } = { 1, 10, 100, 1000, 10000 };
        public int TuneStep { get => Get<int>(); set => Set(value); }
        public FMTXOffsetDirection RepeaterOffsetDirection { get => Get<FMTXOffsetDirection>(); set => Set(value); }
        public double FMRepeaterOffsetFreq { get => Get<double>(); set => Set(value); }
        public bool FMTX1750 { get => Get<bool>(); set => Set(value); }
        public bool DiversityOn { get => Get<bool>(); set => Set(value); }
        public bool DiversityChild { get => Get<bool>(); set => Set(value); }
        public Slice DiversitySlicePartner { get => Get<Slice>(); set => Set(value); }
        public bool ESCEnabled { get => Get<bool>(); set => Set(value); }
        public double ESCGain { get => Get<double>(); set => Set(value); }
        public double ESCPhaseShift { get => Get<double>(); set => Set(value); }

        // What the radio's CW decoder reports for this slice
        public string CwDecodeText { get => Get<string>(); set => Set(value); }
        public bool CwDecodeActive { get => Get<bool>(); set => Set(value); }
        public bool CwDecodeLocked { get => Get<bool>(); set => Set(value); }
        public double CwDecodeWpm { get => Get<double>(); set => Set(value); }
        public double CwDecodeSnrDb { get => Get<double>(); set => Set(value); }
        public AutoDX AutoDX { get; } = new AutoDX();

        // A client has one active slice: choosing this one clears it on the client's others; the radio reports this
        // client's as its ActiveSlice
        public bool Active
        {
            get => Get<bool>();
            set
            {
                if (value && Radio != null)
                    foreach (Slice other in Radio.Slices())
                        if (other != this && other.ClientHandle == ClientHandle) other.Active = false;
                Set(value);
                if (value && Radio != null && ClientHandle == Radio.ClientHandle) Radio.ActiveSlice = this;
            }
        }

        // The radio has one transmit slice: choosing this one clears it on the others
        public bool IsTransmitSlice
        {
            get => Get<bool>();
            set
            {
                if (value && Radio != null)
                    foreach (Slice other in Radio.Slices())
                        if (other != this) other.IsTransmitSlice = false;
                Set(value);
                if (Radio == null) return;
                if (value) Radio.TransmitSlice = this;
                else if (Radio.TransmitSlice == this) Radio.TransmitSlice = null;
            }
        }

        public void Close() => Radio.RemoveSlice(this);
    }

    public class GUIClient
    {
        public GUIClient(uint clientHandle, string clientID, string program, string station, bool isLocalPtt, bool isAvailable)
        {
            ClientHandle = clientHandle;
            ClientID = clientID;
            Program = program;
            Station = station;
            IsAvailable = isAvailable;
        }

        public uint ClientHandle { get; }
        public string ClientID { get; internal set; }
        public string Program { get; internal set; }
        public string Station { get; internal set; }
        public bool IsAvailable { get; internal set; }
    }

    public class Spot : ObservableModel
    {
        internal Radio Radio { get; set; }
        public int Index { get => Get<int>(); internal set => Set(value); }
        public string Callsign { get => Get<string>(); set => Set(value); }
        public double RXFrequency { get => Get<double>(); set => Set(value); }
        public string Source { get => Get<string>(); set => Set(value); }
        public string SpotterCallsign { get => Get<string>(); set => Set(value); }
        public string Comment { get => Get<string>(); set => Set(value); }
        public string Color { get => Get<string>(); set => Set(value); }
        public string BackgroundColor { get => Get<string>(); set => Set(value); }
        public int Priority { get => Get<int>(); set => Set(value); }
        public DateTime Timestamp { get => Get<DateTime>(); set => Set(value); }
        public int LifetimeSeconds { get => Get<int>(); set => Set(value); }

        // Clicking a spot tunes the panadapter's active slice (or its first) to the spot
        public void Trigger(Panadapter pan)
        {
            Slice slc = Radio?.SliceOnPanadapter(pan);
            if (slc != null) slc.Freq = RXFrequency;
        }

        public void Remove() => Radio?.RemoveSpot(this);
    }

    public class Panadapter : ObservableModel
    {
        internal Radio Radio { get; set; }
        public uint StreamID { get; internal set; }
        public uint ClientHandle { get => Get<uint>(); internal set => Set(value); }
        public int DAXIQChannel { get => Get<int>(); set => Set(value); }
        public double CenterFreq { get => Get<double>(); set => Set(value); }
        public double Bandwidth { get => Get<double>(); set => Set(value); }
        public double LowDbm { get => Get<double>(); set => Set(value); }
        public double HighDbm { get => Get<double>(); set => Set(value); }
        public int Width { get => Get<int>(); set => Set(value); }
        public int Height { get => Get<int>(); set => Set(value); }
        public string Band { get => Get<string>(); set => Set(value); }
        public bool BandZoomOn { get => Get<bool>(); set => Set(value); }
        public bool SegmentZoomOn { get => Get<bool>(); set => Set(value); }
        public int RFGainLow { get => Get<int>(); set => Set(value); }
        public int RFGainHigh { get => Get<int>(); set => Set(value); }
        public int RFGainStep { get => Get<int>(); set => Set(value); }
        public int[] RFGainMarkers { get => Get<int[]>(); set => Set(value); }
        public string Preamp { get => Get<string>(); set => Set(value); }
        public bool WNBOn { get => Get<bool>(); set => Set(value); }
        public int WNBLevel { get => Get<int>(); set => Set(value); }
        public int RFGain { get => Get<int>(); set => Set(value); }
        public string RXAnt { get => Get<string>(); set => Set(value); }
        public bool LoopA { get => Get<bool>(); set => Set(value); }
        public bool LoopB { get => Get<bool>(); set => Set(value); }
        public int Average { get => Get<int>(); set => Set(value); }
        public int FPS { get => Get<int>(); set => Set(value); }
        public bool WeightedAverage { get => Get<bool>(); set => Set(value); }
        public bool NoiseFloorPositionEnable { get => Get<bool>(); set => Set(value); }
        public int NoiseFloorPosition { get => Get<int>(); set => Set(value); }
        public int NoiseFloorRange { get => Get<int>(); set => Set(value); }
        public bool Wide { get => Get<bool>(); set => Set(value); }
        public string XVTR { get => Get<string>(); set => Set(value); }
        public int FFTPacketTotalCount { get => Get<int>(); set => Set(value); }
        public int FFTPacketErrorCount { get => Get<int>(); set => Set(value); }

        public void Close() => Radio?.RemovePanafall(this);
    }

    public class Waterfall : ObservableModel
    {
        public delegate void DataReadyEventHandler(Waterfall fall, WaterfallTile tile);

        public uint ParentPanadapterStreamID { get; internal set; }
        public int ColorGain { get => Get<int>(); set => Set(value); }
        public int BlackLevel { get => Get<int>(); set => Set(value); }
        public bool AutoBlackLevelEnable { get => Get<bool>(); set => Set(value); }
        public int FallLineDurationMs { get => Get<int>(); set => Set(value); }
        public int FallPacketTotalCount { get => Get<int>(); set => Set(value); }
        public int FallPacketErrorCount { get => Get<int>(); set => Set(value); }

        /// <summary>
        /// Nothing in this stub raises DataReady, so subscribers never get tiles; FlexLib raises it
        /// as waterfall data arrives from the radio.
        /// </summary>
        public event DataReadyEventHandler DataReady;
    }
}
