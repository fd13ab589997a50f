/*
 * Minimal contract for one radio entry: the FlexLib Radio with serial and version, connection
 * state and flags, and WAN and port-forwarding settings with public TLS and UDP ports. It also
 * carries license details, a call to sync WAN network settings with the radio, and the GUI client
 * chosen for disconnection.
 */
using Flex.Smoothlake.FlexLib;
using System.ComponentModel;

namespace SmartSDR.ViewModels
{
    public interface IRadioViewModelMinimum
    {
        bool IsWan { get; set; }
        WanSettingsViewModel WanSettingsViewModel { get; set; }
        bool IsPortForwardOn { get; set; }
        int PublicTlsPort { get; set; }
        int PublicUdpPort { get; set; }
        string MaxLicensedVersion { get; set; }
        string RadioLicenseId { get; set; }

        void SyncWanNetworkSettingsWithRadio();

        Radio Radio { get; set; }
        string Serial { get; }
        bool Connected { get; }
        bool ShouldConnect { get; set; }
        string ConnectedState { get; }
        string Status { get; }
        string VersionStr { get; }
        ulong Version { get; }
        bool LowBandwidthConnect { get; set; }
        string FrontPanelMacAddress { get; }
        bool HasUnknownRadioLicense { get; }

        GUIClient SelectedGUIClientToDisconnect { get; }

#pragma warning disable CS0067
        event PropertyChangedEventHandler PropertyChanged;
#pragma warning restore CS0067
    }
}
