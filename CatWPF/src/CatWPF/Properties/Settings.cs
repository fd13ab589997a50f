/*
 * Typed user settings are built on ApplicationSettingsBase, with reading and writing handed to
 * PortableSettingsProviderCAT. Each property reads and writes the base indexer under its own name
 * and gets the attribute default while no value is stored. A change only persists once Save is
 * called, which MainViewModel does right after each write.
 */
using System.Configuration;

namespace CatWPF.Properties
{
    /// <summary>
    /// User settings of SmartSDR CAT, kept in %AppData%\MiroLix Systems\CAT.settings
    /// </summary>
    [SettingsProvider(typeof(PortableSettingsProviderCAT))]
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// A single shared instance, wrapped by Synchronized so that reads and writes from timer or
        /// network threads do not interleave inside the settings store.
        /// </summary>
        private static Settings _defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return _defaultInstance; }
        }

        /// <summary>
        /// The whole port list as a string written by PortManager.PortsToString and read back by
        /// PortManager.RestorePortsFromString. The empty default means no port is restored at
        /// startup.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Ports
        {
            get { return (string)this["Ports"]; }
            set { this["Ports"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Advanced
        {
            get { return (bool)this["Advanced"]; }
            set { this["Advanced"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ConfirmExit
        {
            get { return (bool)this["ConfirmExit"]; }
            set { this["ConfirmExit"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Minimized
        {
            get { return (bool)this["Minimized"]; }
            set { this["Minimized"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string MainWindowPlacement
        {
            get { return (string)this["MainWindowPlacement"]; }
            set { this["MainWindowPlacement"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LogWindowPlacement
        {
            get { return (string)this["LogWindowPlacement"]; }
            set { this["LogWindowPlacement"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string PortEditWindowPlacement2
        {
            get { return (string)this["PortEditWindowPlacement2"]; }
            set { this["PortEditWindowPlacement2"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RadioChooserWindowPlacement
        {
            get { return (string)this["RadioChooserWindowPlacement"]; }
            set { this["RadioChooserWindowPlacement"] = value; }
        }

        /// <summary>
        /// When true, SetChosenRadio remembers the chosen radio and ShouldAutoConnect reconnects to
        /// it once discovery reports it again.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool AutoConnect
        {
            get { return (bool)this["AutoConnect"]; }
            set { this["AutoConnect"] = value; }
        }

        /// <summary>
        /// Extends AutoConnect to radios reached over SmartLink; with it false, only local radios
        /// are remembered and reconnected.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AutoConnectSmartLink
        {
            get { return (bool)this["AutoConnectSmartLink"]; }
            set { this["AutoConnectSmartLink"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RefreshToken
        {
            get { return (string)this["RefreshToken"]; }
            set { this["RefreshToken"] = value; }
        }

        /// <summary>
        /// Serial of the radio to reconnect to, kept in step with MainViewModel's field by its
        /// private setter. It is empty when no radio was chosen.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastConnectedRadioSerial
        {
            get { return (string)this["LastConnectedRadioSerial"]; }
            set { this["LastConnectedRadioSerial"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool LastConnectedRadioWasSmartLink
        {
            get { return (bool)this["LastConnectedRadioWasSmartLink"]; }
            set { this["LastConnectedRadioWasSmartLink"] = value; }
        }

        /// <summary>
        /// Together with the station and program names below, this rebuilds the last GUI client in
        /// the RadioViewModel setter. The ID is written only for a selected client that is
        /// available, and the empty default means nothing is restored.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastBoundGuiClientID
        {
            get { return (string)this["LastBoundGuiClientID"]; }
            set { this["LastBoundGuiClientID"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastBoundStationName
        {
            get { return (string)this["LastBoundStationName"]; }
            set { this["LastBoundStationName"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastBoundProgramName
        {
            get { return (string)this["LastBoundProgramName"]; }
            set { this["LastBoundProgramName"] = value; }
        }
    }
}
