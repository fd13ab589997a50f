// Stand-in for FlexLib's smaller radio parts (TNF, memory, transverter, equalizer, filter presets, band-plan markers,
// AutoDX, log modules, waveforms, remote audio streams): in-memory state; Close/Remove takes a part off its radio.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Flex.Smoothlake.FlexLib
{
    public enum EqualizerSelect { rx, tx }
    public enum FilterPresetModeGroup { USBLSB, CW, DIGLDIGU, RTTY, AM }
    public enum FMTXOffsetDirection { DOWN, SIMPLEX, UP }
    public enum FMToneMode { NONE }
    public enum Oscillator { Auto, ExternalReference, GpsDisciplinedOscillator, TempCompControlledXtal }
    public enum AutoDXTrigger { CallOrUp }
    public enum AutoDXState { Off, Monitoring, DetectedDx, Calling, AwaitingReply, SendingResponse, LoggingQso }

    public class TNF : ObservableModel
    {
        private readonly Radio _radio;

        internal TNF(Radio radio, uint id)
        {
            _radio = radio;
            ID = id;
        }

        public uint ID { get; }
        public double Frequency { get => Get<double>(); set => Set(value); }
        public double Bandwidth { get => Get<double>(); set => Set(value); }
        public uint Depth { get => Get<uint>(); set => Set(value); }
        public bool Permanent { get => Get<bool>(); set => Set(value); }

        public void Close() => _radio.RemoveTNF(this);
    }

    // A stored channel: the settings of the slice it was taken from
    public class Memory : ObservableModel
    {
        private readonly Radio _radio;

        internal Memory(Radio radio) => _radio = radio;

        public double Freq { get => Get<double>(); set => Set(value); }
        public FMTXOffsetDirection OffsetDirection { get => Get<FMTXOffsetDirection>(); set => Set(value); }
        public FMToneMode ToneMode { get => Get<FMToneMode>(); set => Set(value); }
        public bool SquelchOn { get => Get<bool>(); set => Set(value); }

        // Tunes the radio's active slice to the memory
        public void Select()
        {
            // FlexLib has the radio apply the whole memory; here only frequency, offset direction
            // and squelch are copied onto the active slice, ToneMode is not, and nothing happens
            // when no slice is active.
            Slice slc = _radio.ActiveSlice;
            if (slc == null) return;
            slc.Freq = Freq;
            slc.RepeaterOffsetDirection = OffsetDirection;
            slc.SquelchOn = SquelchOn;
        }

        public void Remove() => _radio.RemoveMemory(this);
    }

    public class Xvtr : ObservableModel
    {
        private readonly Radio _radio;

        internal Xvtr(Radio radio, int index)
        {
            _radio = radio;
            Index = index;
        }

        public int Index { get; }
        public int Order { get => Get<int>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        /// <summary>
        /// FlexLib takes Valid from the radio's status; here it is recomputed each time RF or IF is
        /// set, so RF 144 with IF 28 gives true, while IF 28 set before RF (still 0) gives false
        /// until RF is set.
        /// </summary>
        public double RFFreq { get => Get<double>(); set { Set(value); UpdateValid(); } }
        public double IFFreq { get => Get<double>(); set { Set(value); UpdateValid(); } }
        public double LOError { get => Get<double>(); set => Set(value); }
        public double RXGain { get => Get<double>(); set => Set(value); }
        public bool RXOnly { get => Get<bool>(); set => Set(value); }
        public double MaxPower { get => Get<double>(); set => Set(value); }
        public bool Valid { get => Get<bool>(); set => Set(value); }

        // The radio takes a band whose RF and IF are set and whose LO (RF - IF) is not below zero
        private void UpdateValid() => Valid = RFFreq > 0 && IFFreq > 0 && RFFreq >= IFFreq;

        public void Remove() => _radio.RemoveXvtr(this);
    }

    public class Equalizer : ObservableModel
    {
        internal Equalizer(EqualizerSelect select)
        {
            EQ_select = select;
            RadioAck = true;
        }

        public bool RadioAck { get => Get<bool>(); private set => Set(value); }
        public EqualizerSelect EQ_select { get => Get<EqualizerSelect>(); private set => Set(value); }
        public bool EQ_enabled { get => Get<bool>(); set => Set(value); }
        public int level_32Hz { get => Get<int>(); set => Set(value); }
        public int level_63Hz { get => Get<int>(); set => Set(value); }
        public int level_125Hz { get => Get<int>(); set => Set(value); }
        public int level_250Hz { get => Get<int>(); set => Set(value); }
        public int level_500Hz { get => Get<int>(); set => Set(value); }
        public int level_1000Hz { get => Get<int>(); set => Set(value); }
        public int level_2000Hz { get => Get<int>(); set => Set(value); }
        public int level_4000Hz { get => Get<int>(); set => Set(value); }
        public int level_8000Hz { get => Get<int>(); set => Set(value); }
    }

    // A filter preset: name and cut-offs in Hz
    public class Filter
    {
        public Filter(string name, int lowCut, int highCut)
        {
            Name = name;
            LowCut = lowCut;
            HighCut = highCut;
        }

        public string Name { get; }
        public int LowCut { get; }
        public int HighCut { get; }
    }

    public static class FilterPresetEnumHelpers
    {
        // The preset group a slice mode uses; ArgumentException for a mode without presets
        public static FilterPresetModeGroup GetModeGroupFromSliceMode(string mode) => mode?.ToUpperInvariant() switch
        {
            "USB" or "LSB" => FilterPresetModeGroup.USBLSB,
            "CW" => FilterPresetModeGroup.CW,
            "DIGU" or "DIGL" => FilterPresetModeGroup.DIGLDIGU,
            "RTTY" => FilterPresetModeGroup.RTTY,
            "AM" or "SAM" => FilterPresetModeGroup.AM,
            _ => throw new ArgumentException("No filter presets for mode " + mode, nameof(mode)),
        };
    }

    // A band-plan marker the radio reports for a region (Group), in MHz
    public class DisplayMarker
    {
        public string Group { get; set; }
        public double StartFreq { get; set; }
        public double StopFreq { get; set; }
        public string Label { get; set; }
        public string ColorName { get; set; }
    }

    public class AutoDX : ObservableModel
    {
        public bool Enabled
        {
            get => Get<bool>();
            set
            {
                Set(value);
                State = value ? AutoDXState.Monitoring : AutoDXState.Off;
            }
        }
        public string Detect { get => Get<string>(); set => Set(value); }
        public AutoDXTrigger Trigger { get => Get<AutoDXTrigger>(); set => Set(value); }
        public string Exchange { get => Get<string>(); set => Set(value); }
        public int TxDelayMs { get => Get<int>(); set => Set(value); }
        public int AwaitReplyMs { get => Get<int>(); set => Set(value); }
        public int TimeoutMs { get => Get<int>(); set => Set(value); }
        public bool TimeoutRestart { get => Get<bool>(); set => Set(value); }
        public int CallRetries { get => Get<int>(); set => Set(value); }
        public AutoDXState State { get => Get<AutoDXState>(); set => Set(value); }
        public string DxCall { get => Get<string>(); set => Set(value); }
        public string RxRst { get => Get<string>(); set => Set(value); }
        public string RxExchange { get => Get<string>(); set => Set(value); }
        public uint QsoCount { get => Get<uint>(); set => Set(value); }

        public event Action<string> SentTextTransmitted;

        // The radio answers with its whole AutoDX status
        public void RequestStatus() => RaiseAll();
    }

    public class LogModule
    {
        public string Name { get; set; }
    }

    public class Waveform
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public bool IsContainer { get; set; }
    }

    public class WaterfallTile
    {
        public uint Timecode { get; set; }
    }

    // Opus-compressed audio to and from a remote client; nothing flows without a device
    public class RXRemoteAudioStream : RXAudioStream
    {
        internal RXRemoteAudioStream(Radio radio) : base(radio) { }

        public event Action<RXRemoteAudioStream, byte[]> OpusPacketReceived;

        // The radio's packets for this client arrive here
        internal void ReceivePacket(byte[] packet) => OpusPacketReceived?.Invoke(this, packet);
    }

    public class TXRemoteAudioStream : ObservableModel
    {
        private readonly Radio _radio;
        private byte[] _lastPacket;
        private long _packetsSent;

        internal TXRemoteAudioStream(Radio radio)
        {
            _radio = radio;
            ClientHandle = radio.ClientHandle;
        }

        public uint ClientHandle { get; }

        // The radio takes the packets; it keeps the count and the last one
        public void AddTXData(byte[] packet)
        {
            // FlexLib sends each packet on to the radio; nothing is sent from here.
            _lastPacket = packet;
            Interlocked.Increment(ref _packetsSent);
        }

        public void Close() => _radio.CloseStream(this);
    }
}

namespace Flex.Smoothlake.FlexLib
{
    // A time server the radio synchronises with
    public class NtpSource : ObservableModel
    {
        internal NtpSource(string id) => ID = id;

        public string ID { get; }
        public string Address { get => Get<string>(); internal set => Set(value); }
        public string Directive { get => Get<string>(); internal set => Set(value); }
        public string Description { get => Get<string>(); internal set => Set(value); }
        public bool Prefer { get => Get<bool>(); internal set => Set(value); }

        // Letters, digits and hyphens, neither first nor last a hyphen
        public static bool IsValidID(string id) => System.Text.RegularExpressions.Regex.IsMatch(id ?? "", "^[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?$");
        public static bool IsValidAddress(string address) => System.Text.RegularExpressions.Regex.IsMatch(address ?? "", "^[A-Za-z0-9.:_%-]+$");
        public static bool IsValidDescription(string description) => System.Text.RegularExpressions.Regex.IsMatch(description ?? "", "^[A-Za-z0-9 ._-]{0,62}$");
    }
}
