// Stand-in for FlexLib's amplifier, tuner, HAAPI amplifier and APD models: in-memory state. The radio reports an amplifier
// and a tuner of the models its device setting names (see Radio.AttachDevices); their readings (meters, temperatures,
// faults) come only from what programs set.
using System.Collections.Generic;
using System.Net;

namespace Flex.Smoothlake.FlexLib
{
    public enum AmplifierMode { STANDBY, OPERATE }

    public class Amplifier : MeterOwner<Amplifier>
    {
        public string Handle { get => Get<string>(); set => Set(value); }
        public string Model { get => Get<string>(); set => Set(value); }
        public string SerialNumber { get => Get<string>(); set => Set(value); }
        public IPAddress IP { get => Get<IPAddress>(); set => Set(value); }
        public bool IsOperate { get => Get<bool>(); set => Set(value); }
        public string State { get => Get<string>(); set => Set(value); }
    }

    public class Tuner : MeterOwner<Tuner>
    {
        public Tuner() => State = "STANDBY";   // at rest: neither operating nor bypassed

        public string Handle { get => Get<string>(); set => Set(value); }
        public string SerialNumber { get => Get<string>(); set => Set(value); }
        public string Version { get => Get<string>(); set => Set(value); }
        public string Nickname { get => Get<string>(); set => Set(value); }
        public string Model { get => Get<string>(); set => Set(value); }
        public bool OneByThree { get => Get<bool>(); set => Set(value); }
        public IPAddress IP { get => Get<IPAddress>(); set => Set(value); }
        public IPAddress Netmask { get => Get<IPAddress>(); set => Set(value); }
        public IPAddress Gateway { get => Get<IPAddress>(); set => Set(value); }
        public bool Dhcp { get => Get<bool>(); set => Set(value); }
        public bool IsTuning { get => Get<bool>(); set => Set(value); }
        public bool IsOperate { get => Get<bool>(); set => Set(value); }
        public bool IsBypass { get => Get<bool>(); set => Set(value); }
        public string State { get => Get<string>(); set => Set(value); }
        public int RelayC1 { get => Get<int>(); set => Set(value); }
        public int RelayC2 { get => Get<int>(); set => Set(value); }
        public int RelayL { get => Get<int>(); set => Set(value); }
        public string PortAAnt { get => Get<string>(); set => Set(value); }
        public string PortBAnt { get => Get<string>(); set => Set(value); }
        public bool PttA { get => Get<bool>(); set => Set(value); }
        public bool PttB { get => Get<bool>(); set => Set(value); }

        // A tune is requested; the tuner reports when it is done
        public void AutoTune() => IsTuning = true;
    }

    public class HAAPI : ObservableModel
    {
        public delegate void MeterDataReadyEventHandler(float data);
        public delegate void HaapiFaultEventHandler(string noun, string reason);
        public delegate void HaapiWarningEventHandler(string noun, string reason);
        public delegate void HaapiWarningClearedEventHandler(string noun);

        private readonly Radio _radio;

        internal HAAPI(Radio radio) => _radio = radio;

        public float AmpFrequency { get => Get<float>(); set => Set(value); }
        public float AmpModuleGain { get => Get<float>(); set => Set(value); }
        public bool AmpXmitState { get => Get<bool>(); set => Set(value); }
        public AmplifierMode AmpMode { get => Get<AmplifierMode>(); set => Set(value); }
        public string AmpSoftwareVersion { get => Get<string>(); set => Set(value); }

        public event HaapiFaultEventHandler HaapiFault;
        public event HaapiWarningEventHandler HaapiWarning;
        public event HaapiWarningClearedEventHandler HaapiWarningCleared;
        public event MeterDataReadyEventHandler HaapiHVDataReady, HaapiCurrentDataReady, HaapiTempPsuDataReady, HaapiTempPa0DataReady, HaapiTempPa1DataReady,
            HaapiTempDrvADataReady, HaapiTempDrvBDataReady, HaapiTempCombDataReady, HaapiTempHpfDataReady, HaapiFwdPwrDataReady, HaapiVswrDataReady;

        /// <summary>
        /// This stub only sets AmpMode locally and sends no command to the radio, whereas FlexLib
        /// asks the amplifier itself to change mode.
        /// </summary>
        public void HaapiChangeMode(AmplifierMode mode) => AmpMode = mode;
        public void SendHaapiCommand(string command) => _radio.SendCommandAsync(command);
    }

    public class APD : ObservableModel
    {
        public bool Available { get => Get<bool>(); set => Set(value); }
        public bool Configurable { get => Get<bool>(); set => Set(value); }
        public bool Enabled { get => Get<bool>(); set => Set(value); }
        public bool EqualizerActive { get => Get<bool>(); set => Set(value); }
        public bool EqualizerCalibrating { get => Get<bool>(); set => Set(value); }
        public string SelectedSamplerPortANT1 { get => Get<string>(); set => Set(value); }
        public string SelectedSamplerPortANT2 { get => Get<string>(); set => Set(value); }
        public string SelectedSamplerPortXVTA { get => Get<string>(); set => Set(value); }
        public string SelectedSamplerPortXVTB { get => Get<string>(); set => Set(value); }
        public List<string> AvailableSamplerPortListANT1 { get; } = new List<string>();
        public List<string> AvailableSamplerPortListANT2 { get; } = new List<string>();
        public List<string> AvailableSamplerPortListXVTA { get; } = new List<string>();
        public List<string> AvailableSamplerPortListXVTB { get; } = new List<string>();

        public event System.Action EqualizerCalibratingHeartbeat;

        // Forgets what the equalizer learned
        public void EqualizerReset() => EqualizerActive = false;
    }
}
