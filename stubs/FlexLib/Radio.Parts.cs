// Stand-in for the rest of FlexLib's Radio that SmartSDR uses: the radio's parts (slices, panadapters, TNFs, memories,
// transverters, markers, ALE, DVK...), its settings and its command channel, all in memory. Commands sent as text are
// kept in order and acknowledged; the stand-in interprets none of them but "file upload", whose file it takes in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Formats.Tar;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Flex.Smoothlake.FlexLib
{
    public delegate void ReplyHandler(int seq, uint resp_val, string s);

    // The radio refused a command; responseValue is its error code
    public class SmartSdrCommandErrorException : Exception
    {
        internal const uint Refused = 0x50000001;

        public SmartSdrCommandErrorException(uint responseValue, string message) : base(message) => this.responseValue = responseValue;

        public readonly uint responseValue;
    }

    public partial class Radio
    {
        private readonly List<string> _commands = new List<string>();
        private readonly Dictionary<(FilterPresetModeGroup, uint), Filter> _filterPresets = new Dictionary<(FilterPresetModeGroup, uint), Filter>();
        private readonly Dictionary<EqualizerSelect, Equalizer> _equalizers = new Dictionary<EqualizerSelect, Equalizer>();
        private int _lastCommandSeq;
        private const uint PanadapterStreamIDBase = 0x40000000;
        private uint _lastTNFID;

        #region Commands
        private void Command(string command)
        {
            // Commands are only appended to this list under its lock, and nothing goes out on a
            // network; FlexLib's Radio writes each command to its connection to the radio instead.
            lock (_commands) _commands.Add(command);
        }

        public Task SendCommandAsync(string command)
        {
            Command(command);
            return Task.CompletedTask;
        }

        // "file upload <bytes> <type>" is answered with the TCP port that takes the file, on the radio's address
        public void SendReplyCommand(ReplyHandler handler, string command)
        {
            Command(command);
            string[] f = command.Split(' ');
            string reply = f.Length == 4 && f[0] == "file" && f[1] == "upload" && int.TryParse(f[2], out int length) ? TakeUpload(length, f[3]).ToString() : "";
            // The handler runs at once, before this method returns, with response value 0, a new
            // sequence number, and an empty reply for anything but a well-formed file upload;
            // FlexLib's Radio calls it later, when the radio's answer to the command arrives.
            handler?.Invoke(Interlocked.Increment(ref _lastCommandSeq), 0, reply);
        }

        // Listens for one connection, reads the file's bytes and stores it as its type asks: a DVK recording, or a
        // container waveform (a Docker image archive, installed under the name and tag its manifest gives)
        private int TakeUpload(int length, string type)
        {
            TcpListener listener = new TcpListener(IP, 0);
            listener.Start();
            Task.Run(async () =>
            {
                byte[] file = new byte[length];
                using (TcpClient client = await listener.AcceptTcpClientAsync())
                    await client.GetStream().ReadExactlyAsync(file);
                listener.Stop();
                if (type == "dvk_recording") DVK.TakeUpload(file);
                else if (type == "waveform_docker_image") InstallContainerWaveform(file);
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void InstallContainerWaveform(byte[] image)
        {
            using TarReader tar = new TarReader(new MemoryStream(image));
            for (TarEntry entry; (entry = tar.GetNextEntry()) != null;)
            {
                if (entry.Name != "manifest.json" || entry.DataStream == null) continue;
                string tag = JsonDocument.Parse(entry.DataStream).RootElement[0].GetProperty("RepoTags")[0].GetString();
                string[] nameVersion = tag.Split(':', 2);
                WaveformsInstalledList = WaveformsInstalledList.Append(new Waveform { Name = nameVersion[0], Version = nameVersion.ElementAtOrDefault(1), IsContainer = true }).ToList();
                return;
            }
        }

        // Settings the radio starts the next container waveform uploaded with (a device, not rebuilt)
        public void StageWaveformEnv(string key, string value)
        {
        }

        public void ClearWaveformEnv()
        {
        }
        #endregion

        #region Parts the radio is made of
        public FeatureLicense FeatureLicense => LazyInitializer.EnsureInitialized(ref _featureLicense, () => new FeatureLicense(this));
        public ALE2G ALE2G => LazyInitializer.EnsureInitialized(ref _ale2G, () => new ALE2G(this));
        public ALE3G ALE3G => LazyInitializer.EnsureInitialized(ref _ale3G, () => new ALE3G(this));
        public ALE4G ALE4G => LazyInitializer.EnsureInitialized(ref _ale4G, () => new ALE4G(this));
        public ALEComposite ALEComposite => LazyInitializer.EnsureInitialized(ref _aleComposite, () => new ALEComposite(this));
        public DVK DVK => LazyInitializer.EnsureInitialized(ref _dvk, () => new DVK(this));
        public NAVTEX NAVTEX => LazyInitializer.EnsureInitialized(ref _navtex);
        public APD APD => LazyInitializer.EnsureInitialized(ref _apd);
        public HAAPI HAAPI => LazyInitializer.EnsureInitialized(ref _haapi, () => new HAAPI(this));
        private FeatureLicense _featureLicense;
        private ALE2G _ale2G;
        private ALE3G _ale3G;
        private ALE4G _ale4G;
        private ALEComposite _aleComposite;
        private DVK _dvk;
        private NAVTEX _navtex;
        private APD _apd;
        private HAAPI _haapi;

        public Amplifier ActiveAmplifier { get => Get<Amplifier>(); private set => Set(value); }
        public Tuner ActiveTuner { get => Get<Tuner>(); private set => Set(value); }

        public Equalizer FindEqualizerByEQSelect(EqualizerSelect select)
        {
            lock (_equalizers)
            {
                if (!_equalizers.TryGetValue(select, out Equalizer eq)) _equalizers[select] = eq = new Equalizer(select);
                return eq;
            }
        }
        #endregion

        #region Settings and state the programs set
        public string GUIClientID { get => Get<string>(); set => Set(value); }
        public bool IsSystemModel { get => Get<bool>(); set => Set(value); }
        public bool IsAlphaLicensed => false;
        public bool DiversityIsAllowed => ModelInfo.GetModelInfoForModel(Model).IsDiversityAllowed;
        public bool CWDecodeAvailable { get => Get<bool>(); set => Set(value); }
        public int IARURegion { get => Get<int>(); set => Set(value); }
        public bool ExternalPaAllowed { get => Get<bool>(); set => Set(value); }
        public bool ExternalPortLink { get => Get<bool>(); set => Set(value); }
        public string EinterlockAmplifierHandlesCsv { get => Get<string>(); set => Set(value); }
        public bool ShouldUseExternalTuner { get => Get<bool>(); set => Set(value); }
        public bool EnforcePrivateIPConnections { get => Get<bool>(); set => Set(value); }
        public IPAddress StaticIP { get => Get<IPAddress>(); set => Set(value); }
        public IPAddress StaticGateway { get => Get<IPAddress>(); set => Set(value); }
        public IPAddress StaticNetmask { get => Get<IPAddress>(); set => Set(value); }
        public int Backlight { get => Get<int>(); set => Set(value); }
        public bool ChristmasTreeMode { get => Get<bool>(); set => Set(value); }
        public int MaxInternalPaPowerWatts { get => Get<int>(); set => Set(value); }
        public bool FrontSpeakerMute { get => Get<bool>(); set => Set(value); }
        public bool LowLatencyDigitalModes { get => Get<bool>(); set => Set(value); }
        public bool IsMuteLocalAudioWhenRemoteOn { get => Get<bool>(); set => Set(value); }
        public bool PTTMicOverride { get => Get<bool>(); set => Set(value); }
        public string MicInput { get => Get<string>(); set => Set(value); }
        public List<string> MicInputList { get => Get<List<string>>(); set => Set(value); }
        public int RTTYMarkDefault { get => Get<int>(); set => Set(value); }
        public string TuneMode { get => Get<string>(); set => Set(value); }
        public int FilterSharpnessVoice { get => Get<int>(); set => Set(value); }
        public bool FilterSharpnessVoiceAuto { get => Get<bool>(); set => Set(value); }
        public int FilterSharpnessCW { get => Get<int>(); set => Set(value); }
        public bool FilterSharpnessCWAuto { get => Get<bool>(); set => Set(value); }
        public int FilterSharpnessDigital { get => Get<int>(); set => Set(value); }
        public bool FilterSharpnessDigitalAuto { get => Get<bool>(); set => Set(value); }
        public bool PersistenceLoaded { get => Get<bool>(); set => Set(value); }
        public bool ProfileAutoSave { get => Get<bool>(); set => Set(value); }
        public bool UnsavedProfileChangesTX { get => Get<bool>(); set => Set(value); }
        public bool UnsavedProfileChangesMIC { get => Get<bool>(); set => Set(value); }
        public bool UnsavedProfileChangesCW { get => Get<bool>(); set => Set(value); }
        public List<string> ProfileGlobalList { get => Get<List<string>>() ?? new List<string>(); set => Set(value); }
        public List<string> ProfileTXList { get => Get<List<string>>() ?? new List<string>(); set => Set(value); }
        public List<string> ProfileMICList { get => Get<List<string>>() ?? new List<string>(); set => Set(value); }
        public List<string> ProfileCWList { get => Get<List<string>>() ?? new List<string>(); set => Set(value); }
        public List<string> ProfileDisplayList { get => Get<List<string>>() ?? new List<string>(); set => Set(value); }
        public Oscillator SelectedOscillator { get => Get<Oscillator>(); set => Set(value); }
        public string OscillatorState { get => Get<string>(); set => Set(value); }
        public bool IsOscillatorLocked { get => Get<bool>(); set => Set(value); }
        public bool IsExternalOscillatorPresent { get => Get<bool>(); set => Set(value); }
        public bool IsGnssPresent { get => Get<bool>(); set => Set(value); }
        public bool IsGpsdoPresent { get => Get<bool>(); set => Set(value); }
        public bool IsTcxoPresent { get => Get<bool>(); set => Set(value); }
        public bool IsWfpPowered { get => Get<bool>(); set => Set(value); }
        public bool IsWfpReady { get => Get<bool>(); set => Set(value); }
        public string WfpIPAddress { get => Get<string>(); set => Set(value); }
        public bool MultiFlexEnabled { get => Get<bool>(); set => Set(value); }
        public List<LogModule> LogModules { get; } = new List<LogModule>();

        // The antenna ports and band names the device reports (none until set)
        public string[] RXAntList { get => Get<string[]>() ?? Array.Empty<string>(); set => Set(value); }
        public string[] TXAntList { get => Get<string[]>() ?? Array.Empty<string>(); set => Set(value); }
        public string[] BandList { get => Get<string[]>() ?? Array.Empty<string>(); set => Set(value); }
        #endregion

        #region Network rates the radio measures (set only by programs)
        public double AvgRXCommandkbps { get => Get<double>(); set => Set(value); }
        public double AvgTXCommandkbps { get => Get<double>(); set => Set(value); }
        public double AvgMeterkbps { get => Get<double>(); set => Set(value); }
        public double AvgRXOpuskbps { get => Get<double>(); set => Set(value); }
        public double AvgTXOpuskbps { get => Get<double>(); set => Set(value); }
        public double AvgTXNetCWkbps { get => Get<double>(); set => Set(value); }
        public double AvgWaterfallkbps { get => Get<double>(); set => Set(value); }
        public double AvgDAXkbps { get => Get<double>(); set => Set(value); }
        public double AvgFFTkbps { get => Get<double>(); set => Set(value); }
        public double AvgRXTotalkbps { get => Get<double>(); set => Set(value); }
        public double AvgTXTotalkbps { get => Get<double>(); set => Set(value); }
        #endregion

        #region Active and transmit slice
        public Slice ActiveSlice { get => Get<Slice>(); internal set => Set(value); }
        public Slice TransmitSlice
        {
            get => Get<Slice>();
            internal set
            {
                Set(value);
                if (value != null) TXClientHandle = value.ClientHandle;
            }
        }
        public uint TXClientHandle { get => Get<uint>(); private set => Set(value); }

        // A new slice for the panadapter's client under the first letter it does not use, while the radio has slices
        // left; "" and 0 leave the mode USB and the frequency at the panadapter's centre
        public Slice RequestSlice(Panadapter pan, string demodMode, double freqMHz)
        {
            Slice slc;
            lock (SliceList)
            {
                string letter = ModelInfo.GetModelInfoForModel(Model).SliceList
                    .FirstOrDefault(l => !SliceList.Any(s => s.ClientHandle == pan.ClientHandle && s.Letter == l));
                if (letter == null || SlicesRemaining <= 0) return null;
                slc = new Slice(this) { ClientHandle = pan.ClientHandle, Letter = letter, Panadapter = pan, TuneStep = 100,
                    DemodMode = string.IsNullOrEmpty(demodMode) ? "USB" : demodMode, Freq = freqMHz == 0 ? pan.CenterFreq : freqMHz };
                SliceList.Add(slc);
            }
            SliceAdded?.Invoke(slc);
            Raise(nameof(SlicesRemaining));
            return slc;
        }

        internal void RemoveSlice(Slice slc)
        {
            lock (SliceList) if (!SliceList.Remove(slc)) return;
            if (ActiveSlice == slc) ActiveSlice = null;
            if (TransmitSlice == slc) TransmitSlice = null;
            SliceRemoved?.Invoke(slc);
            Raise(nameof(SlicesRemaining));
        }

        internal Slice SliceOnPanadapter(Panadapter pan)
        {
            Slice[] slices = Slices().Where(s => s.Panadapter == pan).ToArray();
            return slices.FirstOrDefault(s => s.Active) ?? slices.FirstOrDefault();
        }
        #endregion

        #region Panadapters and waterfalls
        private readonly List<Waterfall> _waterfalls = new List<Waterfall>();
        public event Action<Waterfall> WaterfallRemoved;

        // A panadapter and its waterfall for this client; a new one opens on 14.1 MHz, 200 kHz wide
        public void RequestPanafall() => AddPanafall(new Panadapter { ClientHandle = ClientHandle, CenterFreq = 14.1, Bandwidth = 0.2 });

        // The panadapter takes the lowest stream ID free from 0x40000000; its waterfall is reported with it
        private Panadapter AddPanafall(Panadapter pan)
        {
            pan.Radio = this;
            Waterfall fall;
            lock (PanadapterList)
            {
                pan.StreamID = PanadapterStreamIDBase;
                while (PanadapterList.Any(p => p.StreamID == pan.StreamID)) pan.StreamID++;
                PanadapterList.Add(pan);
            }
            lock (_waterfalls) _waterfalls.Add(fall = new Waterfall { ParentPanadapterStreamID = pan.StreamID });
            Raise(nameof(PanadaptersRemaining));
            // The panadapter and its waterfall are reported at once, inside the request, and no
            // create command is sent; in FlexLib they appear only after the radio answers the
            // request and reports the new display.
            PanadapterAdded?.Invoke(pan, fall);
            return pan;
        }

        public Waterfall FindWaterfallByParentStreamID(uint streamID)
        {
            lock (_waterfalls) return _waterfalls.FirstOrDefault(f => f.ParentPanadapterStreamID == streamID);
        }

        // A closed panadapter takes its waterfall and its slices with it
        internal void RemovePanafall(Panadapter pan)
        {
            lock (PanadapterList) if (!PanadapterList.Remove(pan)) return;
            Raise(nameof(PanadaptersRemaining));
            foreach (Slice slc in Slices().Where(s => s.Panadapter == pan)) RemoveSlice(slc);
            Waterfall fall = FindWaterfallByParentStreamID(pan.StreamID);
            PanadapterRemoved?.Invoke(pan);
            if (fall == null) return;
            lock (_waterfalls) _waterfalls.Remove(fall);
            WaterfallRemoved?.Invoke(fall);
        }
        #endregion

        #region TNFs, memories, transverters, band-plan markers
        private readonly List<TNF> _tnfs = new List<TNF>();
        public event Action<TNF> TNFAdded, TNFRemoved;

        // A TNF at the frequency (MHz), or at the centre of the panadapter with that stream ID when it is 0
        public void RequestTNF(double freqMHz, uint panStreamID)
        {
            if (freqMHz == 0)
                lock (PanadapterList) freqMHz = PanadapterList.FirstOrDefault(p => p.StreamID == panStreamID)?.CenterFreq ?? 0;
            TNF tnf = new TNF(this, Interlocked.Increment(ref _lastTNFID)) { Frequency = freqMHz, Depth = 1, Bandwidth = 0.001 };
            lock (_tnfs) _tnfs.Add(tnf);
            TNFAdded?.Invoke(tnf);
        }

        internal void RemoveTNF(TNF tnf)
        {
            lock (_tnfs) if (!_tnfs.Remove(tnf)) return;
            TNFRemoved?.Invoke(tnf);
        }

        public List<Memory> MemoryList { get; } = new List<Memory>();
        public event Action<Memory> MemoryAdded, MemoryRemoved;

        // A memory of the active slice's settings
        public void RequestMemory()
        {
            Slice slc = ActiveSlice;
            Memory memory = new Memory(this);
            if (slc != null)
            {
                memory.Freq = slc.Freq;
                memory.OffsetDirection = slc.RepeaterOffsetDirection;
                memory.SquelchOn = slc.SquelchOn;
            }
            lock (MemoryList) MemoryList.Add(memory);
            MemoryAdded?.Invoke(memory);
        }

        internal void RemoveMemory(Memory memory)
        {
            lock (MemoryList) if (!MemoryList.Remove(memory)) return;
            MemoryRemoved?.Invoke(memory);
        }

        public List<Xvtr> XvtrList { get; } = new List<Xvtr>();
        public event Action<Xvtr> XvtrAdded, XvtrRemoved;

        // A new transverter, placed after the others
        public void RequestXvtr()
        {
            Xvtr xvtr;
            lock (XvtrList)
            {
                xvtr = new Xvtr(this, XvtrList.Select(x => x.Index).DefaultIfEmpty(-1).Max() + 1) { Order = XvtrList.Select(x => x.Order).DefaultIfEmpty(-1).Max() + 1 };
                XvtrList.Add(xvtr);
            }
            XvtrAdded?.Invoke(xvtr);
        }

        internal void RemoveXvtr(Xvtr xvtr)
        {
            lock (XvtrList) if (!XvtrList.Remove(xvtr)) return;
            XvtrRemoved?.Invoke(xvtr);
        }

        public object DisplayMarkersLockObj { get; } = new object();
        public List<DisplayMarker> DisplayMarkers { get; } = new List<DisplayMarker>();
        public event Action<DisplayMarker> DisplayMarkerAdded, DisplayMarkerRemoved;
        #endregion

        #region Filter presets
        public IReadOnlyDictionary<(FilterPresetModeGroup Group, uint Index), Filter> FilterPresets
        {
            get { lock (_filterPresets) return new Dictionary<(FilterPresetModeGroup, uint), Filter>(_filterPresets); }
        }

        public Filter GetFilterPreset(FilterPresetModeGroup group, uint index)
        {
            lock (_filterPresets) return _filterPresets.TryGetValue((group, index), out Filter f) ? f : null;
        }

        public void SaveFilterPreset(FilterPresetModeGroup group, uint index, string name, int lowCut, int highCut)
        {
            lock (_filterPresets) _filterPresets[(group, index)] = new Filter(name, lowCut, highCut);
            Raise(nameof(FilterPresets));
        }

        // The group's presets go back to the radio's own, of which the stand-in has none
        public void ResetFilterPreset(FilterPresetModeGroup group)
        {
            lock (_filterPresets)
                foreach (var key in _filterPresets.Keys.Where(k => k.Item1 == group).ToList()) _filterPresets.Remove(key);
            Raise(nameof(FilterPresets));
        }
        #endregion

        #region Remote (Opus) audio streams
        public event Action<RXRemoteAudioStream> RXRemoteAudioStreamAdded;
        public event Action<TXRemoteAudioStream> TXRemoteAudioStreamAdded;

        public void RequestRXRemoteAudioStream() => AddStream(new RXRemoteAudioStream(this), RXRemoteAudioStreamAdded);
        public void RequestTXRemoteAudioStream() => AddStream(new TXRemoteAudioStream(this), TXRemoteAudioStreamAdded);
        #endregion

        #region Waveforms
        public List<Waveform> WaveformsInstalledList { get => Get<List<Waveform>>() ?? new List<Waveform>(); private set => Set(value); }

        public void UninstallWaveform(string name, bool isContainer)
        {
            Command($"waveform uninstall {name}");
            WaveformsInstalledList = WaveformsInstalledList.Where(w => w.Name != name).ToList();
        }

        public void RecreateDockerWaveform(string name) => Command($"waveform recreate {name}");

        // Takes in a waveform package; it is then installed under its file name
        public void SendSSDRWaveformFile(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            Command($"waveform install {Path.GetFileName(path)} {file.Length}");
            WaveformsInstalledList = WaveformsInstalledList.Append(new Waveform { Name = Path.GetFileNameWithoutExtension(path) }).ToList();
        }
        #endregion

        #region Licence refresh, GUI clients, trace
        public event EventHandler RefreshLicenseStateCompleted;

        // The radio reads its licence again (the stand-in's grants nothing) and answers when done
        public void RefreshLicenseState() => Task.Run(() =>
        {
            FeatureLicense.LicenseLastRefreshDate = DateTime.Now;
            RefreshLicenseStateCompleted?.Invoke(this, EventArgs.Empty);
        });

        // handle: the client handle as hexadecimal, "0x" first
        public void DisconnectClientByHandle(string handle)
        {
            if (!uint.TryParse(handle.Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, null, out uint h)) return;
            GUIClient client;
            lock (GuiClientsLockObj) client = GuiClients.FirstOrDefault(c => c.ClientHandle == h);
            if (client != null) RemoveGuiClient(client);
        }

        // The device's trace lines for the topics asked for (the stand-in has none to send)
        public List<string> TelnetTraceOutput { get => Get<List<string>>() ?? new List<string>(); private set => Set(value); }

        public void AddTelnetTraceTopic(string topic)
        {
        }

        public void RemoveTelnetTraceTopic(string topic)
        {
        }

        public void ClearTelnetTraceOutput() => TelnetTraceOutput = new List<string>();
        #endregion
    }
}

namespace Flex.Smoothlake.FlexLib
{
    public partial class Radio
    {
        private readonly List<NtpSource> _ntpSources = new List<NtpSource>();

        // The messages the radio puts up for the user
        public event Action<MessageSeverity, string> MessageReceived;

        internal void ReportMessage(MessageSeverity severity, string msg) => MessageReceived?.Invoke(severity, msg);

        public List<NtpSource> NtpSourceList
        {
            get { lock (_ntpSources) return _ntpSources.ToList(); }
        }

        public NtpSource FindNtpSourceById(string id)
        {
            lock (_ntpSources) return _ntpSources.FirstOrDefault(s => s.ID == id);
        }

        // Adds a time server; the reply tells whether the radio took it (not when one of that name exists)
        public void RequestNtpSource(string id, string address, string directive, string description, bool prefer, ReplyHandler reply)
        {
            uint resp = SmartSdrCommandErrorException.Refused;
            lock (_ntpSources)
                if (FindNtpSourceById(id) == null)
                {
                    _ntpSources.Add(new NtpSource(id) { Address = address, Directive = directive, Description = description, Prefer = prefer });
                    resp = 0;
                }
            if (resp == 0) Raise(nameof(NtpSourceList));
            reply?.Invoke(Interlocked.Increment(ref _lastCommandSeq), resp, "");
        }

        // Changes a time server's settings; false when it is not one of the radio's
        public bool ReplaceNtpSource(NtpSource source, string address, string directive, string description, bool prefer, Action<bool> done)
        {
            lock (_ntpSources) if (!_ntpSources.Contains(source)) return false;
            source.Address = address;
            source.Directive = directive;
            source.Description = description;
            source.Prefer = prefer;
            done?.Invoke(true);
            return true;
        }
    }
}
