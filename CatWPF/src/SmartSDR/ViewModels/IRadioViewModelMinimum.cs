/*
 * Declares the minimal radio view-model surface used by the radio list. It covers WAN and
 * port-forward settings, public TLS and UDP ports, and license fields. It also wraps the Radio's
 * serial, connection state, status and version, and adds a ShouldConnect request flag and change
 * notification.
 */
using CatWPF.ViewModels;
using Flex.Smoothlake.FlexLib;
using System.ComponentModel;

namespace SmartSDR.ViewModels
{
    public interface IRadioViewModelMinimum
    {
        #region Public Properties and Commands
        /// <summary>
        /// The explicit public modifier on some members matches the default accessibility of
        /// interface members, so these members behave the same as the unmarked ones.
        /// </summary>
        public bool IsWan { get; set; }
        public WanSettingsViewModel WanSettingsViewModel { get; set; }
        public bool IsPortForwardOn { get; set; }
        public int PublicTlsPort { get; set; }
        public int PublicUdpPort { get; set; }
        string MaxLicensedVersion { get; set; }
        string RadioLicenseId { get; set; }
        void SyncWanNetworkSettingsWithRadio();
        #endregion

        #region Radio Wrapper Properties and Event
        public Radio Radio { get; set; }
        string Serial { get; }
        bool Connected { get; }
        bool ShouldConnect { get; set; }
        string ConnectedState { get; }
        string Status { get; }
        string VersionStr { get; }
        /// <summary>
        /// Version is exposed both as text (VersionStr) and as a ulong, so versions can be compared
        /// numerically.
        /// </summary>
        ulong Version { get; }
        bool LowBandwidthConnect { get; set; }
        string FrontPanelMacAddress { get; }
        bool HasUnknownRadioLicense { get; }
        event PropertyChangedEventHandler? PropertyChanged;
        #endregion
    }
}
