// Stand-in for FlexLib's Radio: in-memory state, no device; it reports only what the programs set on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Flex.Smoothlake.FlexLib
{
    public partial class Radio : ObservableModel
    {
        public enum WanRadioRegistrationState
        {
            RadioState_Unregistered, RadioState_Connecting, RadioState_WaitingForPttRelease, RadioState_WaitingOnServerConfirmation,
            RadioState_Registered, RadioState_Unregistered_Complete, RadioState_Register_PttTimeout, RadioState_Register_FailedPttNeedsReset,
            RadioState_Register_FailedBySLServer, RadioState_Register_FailedRadioNotLicensed, RadioState_Register_Failed
        }

        private static int _lastClientHandle;
        private readonly List<object> _streams = new List<object>();
        private readonly List<Spot> _spots = new List<Spot>();
        private readonly List<UsbCable> _usbCables = new List<UsbCable>();
        private GUIClient _ownClient;
        private CWX _cwx;
        private int _lastSpotIndex;

        #region Identity, connection, discovery
        public string Model { get => Get<string>(); set => Set(value); }
        public string Serial { get => Get<string>(); set => Set(value); }
        public string Nickname { get => Get<string>(); set => Set(value); }
        public string Callsign { get => Get<string>(); set => Set(value); }
        public string Status { get => Get<string>(); set => Set(value); }
        public string ConnectedState { get => Get<string>(); set => Set(value); }
        public bool Connected { get => Get<bool>(); private set => Set(value); }
        public uint ClientHandle { get => Get<uint>(); private set => Set(value); }
        public string BoundClientID { get => Get<string>(); set => Set(value); }
        public IPAddress IP { get => Get<IPAddress>(); set => Set(value); }
        public IPAddress SubnetMask { get => Get<IPAddress>(); set => Set(value); }
        public ulong Version { get => Get<ulong>(); set => Set(value); }
        public ulong ReqVersion { get => Get<ulong>(); set => Set(value); }
        public ulong DiscoveryProtocolVersion { get => Get<ulong>(); set => Set(value); }
        public string BranchName { get => Get<string>(); set => Set(value); }
        public string RadioOptions { get => Get<string>(); set => Set(value); }
        public string RegionCode { get => Get<string>(); set => Set(value); }
        public bool IsBigBend { get => Get<bool>(); set => Set(value); }
        public string MaxLicensedVersion { get => Get<string>(); set => Set(value); }
        public string RadioLicenseId { get => Get<string>(); set => Set(value); }
        public bool HasUnknownRadioLicense { get => Get<bool>(); set => Set(value); }
        public int LicensedClients { get => Get<int>(); set => Set(value); }
        public string GuiClientIPs { get => Get<string>(); set => Set(value); }
        public string GuiClientHosts { get => Get<string>(); set => Set(value); }
        public string GuiClientStations { get => Get<string>(); set => Set(value); }
        public bool IsInternetConnected { get => Get<bool>(); set => Set(value); }
        public bool LowBandwidthConnect { get => Get<bool>(); set => Set(value); }
        public string UpdateStatus { get => Get<string>(); set => Set(value); }
        public bool UpdateFailed { get => Get<bool>(); set => Set(value); }
        // What the radio has left of its model's slices and panadapters, all stations together
        public int SlicesRemaining
        {
            get { lock (SliceList) return ModelInfo.GetModelInfoForModel(Model).SliceList.Count - SliceList.Count; }
        }
        public int PanadaptersRemaining
        {
            get { lock (PanadapterList) return ModelInfo.GetModelInfoForModel(Model).MaxPanadapters - PanadapterList.Count; }
        }
        public int NetworkPing { get => Get<int>(); set => Set(value); }
        public NetworkQuality RemoteNetworkQuality { get => Get<NetworkQuality>(); set => Set(value); }
        public int MeterPacketTotalCount { get => Get<int>(); set => Set(value); }
        public int MeterPacketErrorCount { get => Get<int>(); set => Set(value); }
        public ScreensaverMode Screensaver { get => Get<ScreensaverMode>(); set => Set(value); }
        #endregion

        #region SmartLink (WAN)
        public bool IsWan { get => Get<bool>(); set => Set(value); }
        public string WANConnectionHandle { get => Get<string>(); set => Set(value); }
        public bool RequiresHolePunch { get => Get<bool>(); set => Set(value); }
        public int NegotiatedHolePunchPort { get => Get<int>(); set => Set(value); }
        public bool IsPortForwardOn { get => Get<bool>(); set => Set(value); }
        public int PublicTlsPort { get => Get<int>(); set => Set(value); }
        public int PublicUdpPort { get => Get<int>(); set => Set(value); }
        public WanRadioRegistrationState WanOwnerHandshakeStatus { get => Get<WanRadioRegistrationState>(); set => Set(value); }
        #endregion

        #region Transmit, interlock, ATU
        public bool Mox { get => Get<bool>(); set => Set(value); }
        public bool TXTune { get => Get<bool>(); set => Set(value); }
        public bool TXAllowed { get => Get<bool>(); set => Set(value); }
        public bool TXInhibit { get => Get<bool>(); set => Set(value); }
        public bool TXMonitor { get => Get<bool>(); set => Set(value); }
        public bool TxMonAvailable { get => Get<bool>(); set => Set(value); }
        public bool TXRawIQEnabled { get => Get<bool>(); set => Set(value); }
        public bool TXFilterChangesAllowed { get => Get<bool>(); set => Set(value); }
        public bool TXRFPowerChangesAllowed { get => Get<bool>(); set => Set(value); }
        public int TXFilterLow { get => Get<int>(); set => Set(value); }
        public int TXFilterHigh { get => Get<int>(); set => Set(value); }
        public int RFPower { get => Get<int>(); set => Set(value); }
        public int TunePower { get => Get<int>(); set => Set(value); }
        public int MaxPowerLevel { get => Get<int>(); set => Set(value); }
        public int AMCarrierLevel { get => Get<int>(); set => Set(value); }
        public int TXCWMonitorGain { get => Get<int>(); set => Set(value); }
        public int TXSBMonitorGain { get => Get<int>(); set => Set(value); }
        public int TXCWMonitorPan { get => Get<int>(); set => Set(value); }
        public int TXSBMonitorPan { get => Get<int>(); set => Set(value); }
        public bool TX1Enabled { get => Get<bool>(); set => Set(value); }
        public bool TX2Enabled { get => Get<bool>(); set => Set(value); }
        public bool TX3Enabled { get => Get<bool>(); set => Set(value); }
        public bool TXACCEnabled { get => Get<bool>(); set => Set(value); }
        public int TX1Delay { get => Get<int>(); set => Set(value); }
        public int TX2Delay { get => Get<int>(); set => Set(value); }
        public int TX3Delay { get => Get<int>(); set => Set(value); }
        public int TXACCDelay { get => Get<int>(); set => Set(value); }
        public int DelayTX { get => Get<int>(); set => Set(value); }
        public bool TXReqRCAEnabled { get => Get<bool>(); set => Set(value); }
        public bool TXReqRCAPolarity { get => Get<bool>(); set => Set(value); }
        public bool TXReqACCEnabled { get => Get<bool>(); set => Set(value); }
        public bool TXReqACCPolarity { get => Get<bool>(); set => Set(value); }
        public bool RemoteOnEnabled { get => Get<bool>(); set => Set(value); }
        public bool HWAlcEnabled { get => Get<bool>(); set => Set(value); }
        public bool FullDuplexEnabled { get => Get<bool>(); set => Set(value); }
        public bool ShowTxInWaterfall { get => Get<bool>(); set => Set(value); }
        public InterlockState InterlockState { get => Get<InterlockState>(); set => Set(value); }
        public InterlockReason InterlockReason { get => Get<InterlockReason>(); set => Set(value); }
        public int InterlockTimeout { get => Get<int>(); set => Set(value); }
        public PTTSource PTTSource { get => Get<PTTSource>(); set => Set(value); }
        public bool ATUPresent { get => Get<bool>(); set => Set(value); }
        public bool ATUEnabled { get => Get<bool>(); set => Set(value); }
        public bool ATUMemoriesEnabled { get => Get<bool>(); set => Set(value); }
        public bool ATUUsingMemory { get => Get<bool>(); set => Set(value); }
        public ATUTuneStatus ATUTuneStatus { get => Get<ATUTuneStatus>(); set => Set(value); }

        /// <summary>
        /// Sets the status to in progress and never moves it on, whereas FlexLib sends the tune
        /// command to the radio and takes the tune status from the radio's replies.
        /// </summary>
        public void ATUTuneStart() => ATUTuneStatus = ATUTuneStatus.ATU_TUNE_IN_PROGRESS;
        public void ATUTuneBypass() => ATUTuneStatus = ATUTuneStatus.ATR_STATE_BYPASS;
        #endregion

        #region Audio, mic, processing
        public bool ACCOn { get => Get<bool>(); set => Set(value); }
        public bool DAXOn { get => Get<bool>(); set => Set(value); }
        public int MicLevel { get => Get<int>(); set => Set(value); }
        public bool MicBias { get => Get<bool>(); set => Set(value); }
        public bool MicBoost { get => Get<bool>(); set => Set(value); }
        public bool MetInRX { get => Get<bool>(); set => Set(value); }
        public bool CompanderOn { get => Get<bool>(); set => Set(value); }
        public int CompanderLevel { get => Get<int>(); set => Set(value); }
        public bool SpeechProcessorEnable { get => Get<bool>(); set => Set(value); }
        public uint SpeechProcessorLevel { get => Get<uint>(); set => Set(value); }
        public bool SimpleVOXEnable { get => Get<bool>(); set => Set(value); }
        public int SimpleVOXLevel { get => Get<int>(); set => Set(value); }
        public int SimpleVOXDelay { get => Get<int>(); set => Set(value); }
        public int LineoutGain { get => Get<int>(); set => Set(value); }
        public bool LineoutMute { get => Get<bool>(); set => Set(value); }
        public int HeadphoneGain { get => Get<int>(); set => Set(value); }
        public bool HeadphoneMute { get => Get<bool>(); set => Set(value); }
        public bool BinauralRX { get => Get<bool>(); set => Set(value); }
        public bool TNFEnabled { get => Get<bool>(); set => Set(value); }
        public bool StartOffsetEnabled { get => Get<bool>(); set => Set(value); }
        public int FreqErrorPPB { get => Get<int>(); set => Set(value); }
        public double CalFreq { get => Get<double>(); set => Set(value); }
        #endregion

        #region CW
        public int CWPitch { get => Get<int>(); set => Set(value); }
        public int CWSpeed { get => Get<int>(); set => Set(value); }
        public int CWDelay { get => Get<int>(); set => Set(value); }
        public bool CWBreakIn { get => Get<bool>(); set => Set(value); }
        public bool CWSidetone { get => Get<bool>(); set => Set(value); }
        public bool CWIambic { get => Get<bool>(); set => Set(value); }
        public bool CWIambicModeA { get => Get<bool>(); set => Set(value); }
        public bool CWIambicModeB { get => Get<bool>(); set => Set(value); }
        public bool CWL_Enabled { get => Get<bool>(); set => Set(value); }
        public bool CWSwapPaddles { get => Get<bool>(); set => Set(value); }
        public bool SyncCWX { get => Get<bool>(); set => Set(value); }
        public bool APFMode { get => Get<bool>(); set => Set(value); }
        public double APFQFactor { get => Get<double>(); set => Set(value); }
        public double APFGain { get => Get<double>(); set => Set(value); }

        public CWX GetCWX() => LazyInitializer.EnsureInitialized(ref _cwx, () => new CWX(this));

        // Keys or releases the CW key line: kept, and raised as PropertyChanged "CWKeyImmediate"
        public void CWKeyImmediate(bool state) => Set(state);
        #endregion

        #region GPS
        public bool GPSInstalled { get => Get<bool>(); set => Set(value); }
        public string GPSStatus { get => Get<string>(); set => Set(value); }
        public string GPSLatitude { get => Get<string>(); set => Set(value); }
        public string GPSLongitude { get => Get<string>(); set => Set(value); }
        public string GPSGrid { get => Get<string>(); set => Set(value); }
        public string GPSAltitude { get => Get<string>(); set => Set(value); }
        public string GPSSatellitesTracked { get => Get<string>(); set => Set(value); }
        public string GPSSatellitesVisible { get => Get<string>(); set => Set(value); }
        public string GPSSpeed { get => Get<string>(); set => Set(value); }
        public string GPSFreqError { get => Get<string>(); set => Set(value); }
        public string GPSUtcTime { get => Get<string>(); set => Set(value); }

        /// <summary>
        /// Sets the flag at once, whereas FlexLib sends the install request to the radio and the
        /// flag follows the radio's status.
        /// </summary>
        public void GPSInstall() => GPSInstalled = true;
        public void GPSUninstall() => GPSInstalled = false;
        #endregion

        #region Profiles and database
        public string ProfileMICSelection { get => Get<string>(); set => Set(value); }
        public string ProfileCWSelection { get => Get<string>(); set => Set(value); }
        public string ProfileTXSelection { get => Get<string>(); set => Set(value); }
        public string ProfileGlobalSelection { get => Get<string>(); set => Set(value); }
        public string ProfileDisplaySelection { get => Get<string>(); set => Set(value); }
        public bool DatabaseExportComplete { get => Get<bool>(); set => Set(value); }
        public bool DatabaseImportComplete { get => Get<bool>(); set => Set(value); }
        public string DatabaseExportException { get => Get<string>(); set => Set(value); }

        // The saved profile joins the list and becomes the current one; a deleted one leaves the list and stops being current
        public void SaveGlobalProfile(string name)
        {
            if (!ProfileGlobalList.Contains(name)) ProfileGlobalList = ProfileGlobalList.Append(name).ToList();
            ProfileGlobalSelection = name;
        }

        public void DeleteGlobalProfile(string name)
        {
            ProfileGlobalList = ProfileGlobalList.Where(p => p != name).ToList();
            if (ProfileGlobalSelection == name) ProfileGlobalSelection = null;
        }

        public void DeleteTXProfile(string name)
        {
            ProfileTXList = ProfileTXList.Where(p => p != name).ToList();
            if (ProfileTXSelection == name) ProfileTXSelection = null;
        }

        public void SaveTXProfile(string name)
        {
            if (!ProfileTXList.Contains(name)) ProfileTXList = ProfileTXList.Append(name).ToList();
            ProfileTXSelection = name;
        }

        public void SaveMICProfile(string name)
        {
            if (!ProfileMICList.Contains(name)) ProfileMICList = ProfileMICList.Append(name).ToList();
            ProfileMICSelection = name;
        }

        public void DeleteMICProfile(string name)
        {
            ProfileMICList = ProfileMICList.Where(p => p != name).ToList();
            if (ProfileMICSelection == name) ProfileMICSelection = null;
        }

        public void SaveCWProfile(string name)
        {
            if (!ProfileCWList.Contains(name)) ProfileCWList = ProfileCWList.Append(name).ToList();
            ProfileCWSelection = name;
        }

        public void DeleteCWProfile(string name)
        {
            ProfileCWList = ProfileCWList.Where(p => p != name).ToList();
            if (ProfileCWSelection == name) ProfileCWSelection = null;
        }
        #endregion

        #region Meters (reported by the device only)
        public event Action<float> ForwardPowerDataReady, ReflectedPowerDataReady, SWRDataReady, PATempDataReady,
            MicDataReady, MicPeakDataReady, CompPeakDataReady, HWAlcDataReady;

        public void ResetMeterPacketStatistics()
        {
            MeterPacketTotalCount = 0;
            MeterPacketErrorCount = 0;
        }
        #endregion

        #region Connection
        /// <summary>
        /// Opens no network connection and cannot fail: it hands out the next local handle and
        /// marks the radio connected. FlexLib's Connect reaches the radio over TCP and returns
        /// false when that fails.
        /// </summary>
        public bool Connect()
        {
            lock (this)
            {
                if (Connected) return true;
                ClientHandle = (uint)Interlocked.Increment(ref _lastClientHandle);
                Connected = true;
                ConnectedState = "Connected";
            }
            AddOtherStation();
            AttachDevices(ClientHandle);
            if (API.IsGUI)
            {
                _ownClient = new GUIClient(ClientHandle, Guid.NewGuid().ToString(), API.ProgramName, Environment.MachineName, false, true);
                AddGuiClient(_ownClient);
            }
            Raise(nameof(SlicesRemaining));
            Raise(nameof(PanadaptersRemaining));
            return true;
        }

        // Another station already on the radio, described by the setting STANDIN_RADIO_STATION:
        // "<station>;<slice letter> <MHz> <mode> <DAX channel>;...;IQ <DAX IQ channel>". Its slices sit on one panadapter
        // centred on the first of them; the first is its active and the radio's transmit slice.
        private void AddOtherStation()
        {
            string[] parts = Environment.GetEnvironmentVariable("STANDIN_RADIO_STATION")?
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts == null || parts.Length == 0) return;
            string[][] slices = parts.Skip(1).Select(p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length == 4).ToArray();
            string iq = parts.Skip(1).Select(p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries)).FirstOrDefault(f => f.Length == 2 && f[0] == "IQ")?[1];
            GUIClient station = new GUIClient((uint)Interlocked.Increment(ref _lastClientHandle),
                new Guid(MD5.HashData(Encoding.UTF8.GetBytes(parts[0]))).ToString(), "SmartSDR-Win", parts[0], false, true);
            AddGuiClient(station);
            Panadapter pan = AddPanafall(new Panadapter { ClientHandle = station.ClientHandle, Bandwidth = 0.2,
                CenterFreq = slices.Length > 0 ? double.Parse(slices[0][1], CultureInfo.InvariantCulture) : 14.1, DAXIQChannel = iq == null ? 0 : int.Parse(iq) });
            foreach (string[] f in slices)
            {
                Slice slc = new Slice(this) { ClientHandle = station.ClientHandle, Letter = f[0], Panadapter = pan, TuneStep = 100,
                    Freq = double.Parse(f[1], CultureInfo.InvariantCulture), DemodMode = f[2], DAXChannel = int.Parse(f[3]) };
                lock (SliceList) SliceList.Add(slc);
                SliceAdded?.Invoke(slc);
                if (f != slices[0]) continue;
                slc.Active = true;
                slc.IsTransmitSlice = true;
            }
        }

        // The devices attached to the radio, described by the setting STANDIN_RADIO_DEVICES:
        // "Amplifier <model>;Tuner <model>;USB <cable type> <serial number> [<name>];...". The radio reports them a little
        // after the connect, as its status comes in, unless that connection has ended by then.
        private void AttachDevices(uint clientHandle)
        {
            string[][] devices = Environment.GetEnvironmentVariable("STANDIN_RADIO_DEVICES")?
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(d => d.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries)).ToArray();
            if (devices == null) return;
            Task.Delay(StatusAnswerMs).ContinueWith(_ =>
            {
                lock (this) if (!Connected || ClientHandle != clientHandle) return;
                foreach (string[] f in devices)
                {
                    if (f[0] == "Amplifier") ActiveAmplifier = new Amplifier { Model = f[1] };
                    else if (f[0] == "Tuner") ActiveTuner = new Tuner { Model = f[1] };
                    else if (f[0] == "USB") AddUsbCable(Enum.Parse<UsbCableType>(f[1], true), f[2], f.ElementAtOrDefault(3));
                }
            });
        }

        private const int StatusAnswerMs = 200;

        public void Disconnect()
        {
            lock (this)
            {
                if (!Connected) return;
                Connected = false;
            }
            object[] streams;
            lock (_streams) streams = _streams.ToArray();
            foreach (object stream in streams) CloseStream(stream);
            // A disconnected client knows no station of the radio any more, its own or another
            DisconnectAllGuiClients();
            _ownClient = null;
            ActiveAmplifier = null;
            ActiveTuner = null;
            UsbCable[] cables;
            lock (_usbCables) cables = _usbCables.ToArray();
            foreach (UsbCable cable in cables) RemoveUsbCable(cable);
            ConnectedState = "Available";
        }

        // Takes in an update file; the stand-in has no firmware to replace, so it then ends the session as a radio restarting would
        public async Task SendUpdateFile(string path)
        {
            UpdateFailed = false;
            byte[] file = await File.ReadAllBytesAsync(path);
            ConnectedState = "Updating";
            UpdateStatus = $"Received {Path.GetFileName(path)} ({file.Length} bytes)";
            Disconnect();
        }

        public static bool SmoothlakeDevFileExists() => File.Exists(Path.Combine(AppContext.BaseDirectory, "smoothlake.dev"));
        #endregion

        #region GUI clients
        public object GuiClientsLockObj { get; } = new object();
        public List<GUIClient> GuiClients { get; } = new List<GUIClient>();
        public event Action<GUIClient> GUIClientAdded, GUIClientRemoved, GUIClientUpdated;

        private void AddGuiClient(GUIClient client)
        {
            lock (GuiClientsLockObj) GuiClients.Add(client);
            GUIClientAdded?.Invoke(client);
        }

        // A client's slices and panadapters leave with it
        private void RemoveGuiClient(GUIClient client)
        {
            lock (GuiClientsLockObj) if (!GuiClients.Remove(client)) return;
            Slice[] slices;
            Panadapter[] pans;
            lock (SliceList) slices = SliceList.Where(s => s.ClientHandle == client.ClientHandle).ToArray();
            lock (PanadapterList) pans = PanadapterList.Where(p => p.ClientHandle == client.ClientHandle).ToArray();
            foreach (Slice slc in slices) RemoveSlice(slc);
            foreach (Panadapter pan in pans) RemovePanafall(pan);
            GUIClientRemoved?.Invoke(client);
        }

        public void DisconnectAllGuiClients()
        {
            GUIClient[] clients;
            lock (GuiClientsLockObj) clients = GuiClients.ToArray();
            foreach (GUIClient client in clients) RemoveGuiClient(client);
        }

        // Brings the client list in line with a newer report of it: new ones added, missing ones removed, the rest updated
        public void UpdateGuiClientsList(List<GUIClient> clients)
        {
            GUIClient[] old;
            lock (GuiClientsLockObj) old = GuiClients.ToArray();
            foreach (GUIClient client in old.Where(o => !clients.Any(n => n.ClientHandle == o.ClientHandle)))
                RemoveGuiClient(client);
            foreach (GUIClient client in clients)
            {
                GUIClient known = old.FirstOrDefault(o => o.ClientHandle == client.ClientHandle);
                if (known == null)
                {
                    AddGuiClient(client);
                }
                else if (known.ClientID != client.ClientID || known.Program != client.Program || known.Station != client.Station || known.IsAvailable != client.IsAvailable)
                {
                    known.ClientID = client.ClientID;
                    known.Program = client.Program;
                    known.Station = client.Station;
                    known.IsAvailable = client.IsAvailable;
                    GUIClientUpdated?.Invoke(known);
                }
            }
        }
        #endregion

        #region Slices and panadapters
        public List<Slice> SliceList { get; } = new List<Slice>();
        public event Action<Slice> SliceAdded, SliceRemoved;
        public List<Panadapter> PanadapterList { get; } = new List<Panadapter>();
        public event Action<Panadapter, Waterfall> PanadapterAdded;
        public event Action<Panadapter> PanadapterRemoved;

        internal Slice[] Slices()
        {
            lock (SliceList) return SliceList.ToArray();
        }

        // A copy of the slice for the same client, under the first letter that client does not use yet (null when all are
        // used, or the radio has no slice left)
        public Slice RequestCloneSliceBlocking(Slice slc)
        {
            Slice clone;
            lock (SliceList)
            {
                string letter = ModelInfo.GetModelInfoForModel(Model).SliceList
                    .FirstOrDefault(l => !SliceList.Any(s => s.ClientHandle == slc.ClientHandle && s.Letter == l));
                if (letter == null || SlicesRemaining <= 0) return null;
                clone = new Slice(this) { ClientHandle = slc.ClientHandle, Letter = letter, Mute = slc.Mute, AudioPan = slc.AudioPan, SampleRate = slc.SampleRate,
                    Freq = slc.Freq, DemodMode = slc.DemodMode, Panadapter = slc.Panadapter, FilterLow = slc.FilterLow, FilterHigh = slc.FilterHigh };
                SliceList.Add(clone);
            }
            SliceAdded?.Invoke(clone);
            Raise(nameof(SlicesRemaining));
            return clone;
        }
        #endregion

        #region DAX streams
        public List<DAXRXAudioStream> DAXRXAudioStreamList
        {
            get { lock (_streams) return _streams.OfType<DAXRXAudioStream>().ToList(); }
        }
        public event Action<DAXRXAudioStream> DAXRXAudioStreamAdded, DAXRXAudioStreamRemoved;
        public event Action<DAXMICAudioStream> DAXMICAudioStreamAdded, DAXMICAudioStreamRemoved;
        public event Action<DAXTXAudioStream> DAXTXAudioStreamAdded, DAXTXAudioStreamRemoved;
        public event Action<DAXIQStream> DAXIQStreamAdded, DAXIQStreamRemoved;

        private void AddStream<T>(T stream, Action<T> added)
        {
            lock (_streams) _streams.Add(stream);
            added?.Invoke(stream);
        }

        internal void CloseStream(object stream)
        {
            lock (_streams) if (!_streams.Remove(stream)) return;
            switch (stream)
            {
                case DAXRXAudioStream s: DAXRXAudioStreamRemoved?.Invoke(s); break;
                case DAXMICAudioStream s: DAXMICAudioStreamRemoved?.Invoke(s); break;
                case DAXTXAudioStream s: DAXTXAudioStreamRemoved?.Invoke(s); break;
                case DAXIQStream s: DAXIQStreamRemoved?.Invoke(s); break;
            }
        }

        /// <summary>
        /// Each request adds its stream at once and raises the matching added event, with no radio
        /// answering. In FlexLib a requested stream appears only after the radio reports that it
        /// has created it.
        /// </summary>
        public void RequestDAXRXAudioStream(int daxChannel) => AddStream(new DAXRXAudioStream(this) { DAXChannel = daxChannel }, DAXRXAudioStreamAdded);
        public void RequestDAXMICAudioStream() => AddStream(new DAXMICAudioStream(this) { RadioAck = true }, DAXMICAudioStreamAdded);
        public void RequestDAXTXAudioStream() => AddStream(new DAXTXAudioStream(this), DAXTXAudioStreamAdded);
        public void RequestDAXIQStream(int daxIQChannel) => AddStream(new DAXIQStream(this) { DAXIQChannel = daxIQChannel }, DAXIQStreamAdded);
        #endregion

        #region Spots and USB cables
        public event Action<Spot> SpotAdded, SpotRemoved;
        public event Action<UsbCable> UsbCableAdded, UsbCableRemoved;

        public List<Spot> SpotsList
        {
            get { lock (_spots) return _spots.ToList(); }
        }

        public void RequestSpot(Spot spot)
        {
            lock (_spots)
            {
                spot.Index = ++_lastSpotIndex;
                spot.Radio = this;
                _spots.Add(spot);
            }
            SpotAdded?.Invoke(spot);
        }

        internal void RemoveSpot(Spot spot)
        {
            lock (_spots) if (!_spots.Remove(spot)) return;
            SpotRemoved?.Invoke(spot);
        }

        private void AddUsbCable(UsbCableType type, string serialNumber, string name)
        {
            UsbCable cable = type switch
            {
                UsbCableType.CAT => new UsbCatCable(this, serialNumber, name),
                UsbCableType.Bit => new UsbBitCable(this, serialNumber, name),
                UsbCableType.BCD => new UsbBcdCable(this, serialNumber, name),
                UsbCableType.LDPA => new UsbLdpaCable(this, serialNumber, name),
                UsbCableType.Passthrough => new UsbPassthroughCable(this, serialNumber, name),
                _ => new UsbCable(this, type, serialNumber, name)
            };
            lock (_usbCables) _usbCables.Add(cable);
            UsbCableAdded?.Invoke(cable);
        }

        internal bool RemoveUsbCable(UsbCable cable)
        {
            lock (_usbCables) if (!_usbCables.Remove(cable)) return false;
            UsbCableRemoved?.Invoke(cable);
            return true;
        }

        internal void ChangeUsbCableType(UsbCable cable, UsbCableType type)
        {
            if (RemoveUsbCable(cable)) AddUsbCable(type, cable.SerialNumber, cable.Name);
        }

        public void RemoveSpot(string callsign, double freqMHz)
        {
            Spot[] gone;
            lock (_spots)
            {
                gone = _spots.Where(s => s.Callsign == callsign && Math.Abs(s.RXFrequency - freqMHz) < 1e-6).ToArray();
                _spots.RemoveAll(gone.Contains);
            }
            foreach (Spot spot in gone) SpotRemoved?.Invoke(spot);
        }
        #endregion

        #region SmartLink registration (no SmartLink server is reachable)
        public void WanRegisterRadio(string idToken) => WanOwnerHandshakeStatus = WanRadioRegistrationState.RadioState_Register_Failed;
        public void WanUnregisterRadio(string idToken) => WanOwnerHandshakeStatus = WanRadioRegistrationState.RadioState_Register_Failed;

        public void WanSetForwardedPorts(bool isPortForwardOn, int publicTlsPort, int publicUdpPort)
        {
            IsPortForwardOn = isPortForwardOn;
            PublicTlsPort = publicTlsPort;
            PublicUdpPort = publicUdpPort;
        }
        #endregion
    }
}
