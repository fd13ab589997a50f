/*
 * Holds the program's per-user settings as one shared instance, Default. Each typed property reads
 * and writes the ApplicationSettingsBase indexer under a key equal to its own name. Defaults are
 * given as strings in DefaultSettingValue and converted to the property's type when nothing is
 * stored. Changed values persist only when the base's Save is called, which this class never does.
 */
using System.Configuration;

namespace DAXWPF.Properties
{
    /// <summary>
    /// User settings of DAX
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Created once on first use of the class and shared through Default; Synchronized makes
        /// access to it synchronized across threads.
        /// </summary>
        private static Settings _defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return _defaultInstance; }
        }

        /// <summary>
        /// The indexer key must match a property name exactly, or the indexer throws
        /// SettingsPropertyNotFoundException. The cast must match the declared type.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AutoConnect { get { return (bool)this["AutoConnect"]; } set { this["AutoConnect"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AutoConnectSmartLink { get { return (bool)this["AutoConnectSmartLink"]; } set { this["AutoConnectSmartLink"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ConfirmExit { get { return (bool)this["ConfirmExit"]; } set { this["ConfirmExit"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool Minimized { get { return (bool)this["Minimized"]; } set { this["Minimized"] = value; } }

        /// <summary>
        /// Placement strings are stored as plain text with no parsing here, so their format is set
        /// by whatever code reads them.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string MainWindowPlacement2 { get { return (string)this["MainWindowPlacement2"]; } set { this["MainWindowPlacement2"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string RadioChooserWindowPlacement { get { return (string)this["RadioChooserWindowPlacement"]; } set { this["RadioChooserWindowPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string RefreshToken { get { return (string)this["RefreshToken"]; } set { this["RefreshToken"] = value; } }

        /// <summary>
        /// The last bound client, station and program are three separate keys, each set on its own,
        /// so nothing here keeps them consistent with one another.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string LastBoundGuiClientID { get { return (string)this["LastBoundGuiClientID"]; } set { this["LastBoundGuiClientID"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastBoundStationName { get { return (string)this["LastBoundStationName"]; } set { this["LastBoundStationName"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastBoundProgramName { get { return (string)this["LastBoundProgramName"]; } set { this["LastBoundProgramName"] = value; } }

        /// <summary>
        /// Paired by name with LastConnectedRadioWasSmartLink, but each is saved independently.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string LastConnectedRadioSerial { get { return (string)this["LastConnectedRadioSerial"]; } set { this["LastConnectedRadioSerial"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool LastConnectedRadioWasSmartLink { get { return (bool)this["LastConnectedRadioWasSmartLink"]; } set { this["LastConnectedRadioWasSmartLink"] = value; } }

        /// <summary>
        /// All four expansion flags default to True.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IsTxStreamExpanded { get { return (bool)this["IsTxStreamExpanded"]; } set { this["IsTxStreamExpanded"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IsMicStreamExpanded { get { return (bool)this["IsMicStreamExpanded"]; } set { this["IsMicStreamExpanded"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IsRxStreamsExpanded { get { return (bool)this["IsRxStreamsExpanded"]; } set { this["IsRxStreamsExpanded"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IsIqStreamsExpanded { get { return (bool)this["IsIqStreamsExpanded"]; } set { this["IsIqStreamsExpanded"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsTX { get { return (bool)this["IsTX"]; } set { this["IsTX"] = value; } }

        /// <summary>
        /// Gains are plain ints with no range checked here; TXGain defaults to 100, while MICGain
        /// and each RX gain default to 50.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("100")]
        public int TXGain { get { return (int)this["TXGain"]; } set { this["TXGain"] = value; } }

        [UserScopedSetting, DefaultSettingValue("50")]
        public int MICGain { get { return (int)this["MICGain"]; } set { this["MICGain"] = value; } }

        /// <summary>
        /// The eight RX gains are separate keys numbered 1 to 8, so code choosing one by channel
        /// number must map that number to the property itself.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("50")]
        public int RXGain1 { get { return (int)this["RXGain1"]; } set { this["RXGain1"] = value; } }

        [UserScopedSetting, DefaultSettingValue("50")]
        public int RXGain2 { get { return (int)this["RXGain2"]; } set { this["RXGain2"] = value; } }

        [UserScopedSetting, DefaultSettingValue("50")]
        public int RXGain3 { get { return (int)this["RXGain3"]; } set { this["RXGain3"] = value; } }

        [UserScopedSetting, DefaultSettingValue("50")]
        public int RXGain4 { get { return (int)this["RXGain4"]; } set { this["RXGain4"] = value; } }

        [UserScopedSetting, DefaultSettingValue("50")]
        public int RXGain5 { get { return (int)this["RXGain5"]; } set { this["RXGain5"] = value; } }

        [UserScopedSetting, DefaultSettingValue("50")]
        public int RXGain6 { get { return (int)this["RXGain6"]; } set { this["RXGain6"] = value; } }

        [UserScopedSetting, DefaultSettingValue("50")]
        public int RXGain7 { get { return (int)this["RXGain7"]; } set { this["RXGain7"] = value; } }

        [UserScopedSetting, DefaultSettingValue("50")]
        public int RXGain8 { get { return (int)this["RXGain8"]; } set { this["RXGain8"] = value; } }

        /// <summary>
        /// The four IQ rates, numbered 1 to 4, each default to 48000, the same as the initial
        /// _sampleRate in IQStreamViewModel. Stored values are not checked here.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("48000")]
        public int IQ1SampleRate { get { return (int)this["IQ1SampleRate"]; } set { this["IQ1SampleRate"] = value; } }

        [UserScopedSetting, DefaultSettingValue("48000")]
        public int IQ2SampleRate { get { return (int)this["IQ2SampleRate"]; } set { this["IQ2SampleRate"] = value; } }

        [UserScopedSetting, DefaultSettingValue("48000")]
        public int IQ3SampleRate { get { return (int)this["IQ3SampleRate"]; } set { this["IQ3SampleRate"] = value; } }

        [UserScopedSetting, DefaultSettingValue("48000")]
        public int IQ4SampleRate { get { return (int)this["IQ4SampleRate"]; } set { this["IQ4SampleRate"] = value; } }
    }
}
