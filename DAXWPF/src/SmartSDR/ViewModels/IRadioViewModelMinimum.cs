/*
 * Declares the radio members used through this interface: identity, connection state, version,
 * license, and WAN port settings. It also carries the underlying Radio object and PropertyChanged
 * for bindings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;
using FlexLib = Flex.Smoothlake.FlexLib;
using Util = Flex.Util;

using DAXWPF.Audio;

namespace SmartSDR.ViewModels
{ 
	public interface IRadioViewModelMinimum
	{ 
		Boolean HasUnknownRadioLicense  { get; }
		Boolean IsWan  { get; set; }
		String MaxLicensedVersion  { get; set; }
		Boolean IsPortForwardOn  { get; set; }
		int PublicTlsPort  { get; set; }
		Flex.Smoothlake.FlexLib.Radio Radio  { get; set; }
		String Serial  { get; }
		Boolean Connected  { get; }
		Boolean ShouldConnect  { get; set; }
		String ConnectedState  { get; }
		String Status  { get; }
		String VersionStr  { get; }
		/// <summary>
		/// The version is exposed both as a string and as a ulong, which allows numeric comparison.
		/// </summary>
		ulong Version  { get; }
		Boolean LowBandwidthConnect  { get; set; }
		String FrontPanelMacAddress  { get; }
		WanSettingsViewModel WanSettingsViewModel  { get; set; }
		int PublicUdpPort  { get; set; }
		String RadioLicenseId  { get; set; }

		void SyncWanNetworkSettingsWithRadio();

		/// <summary>
		/// Redeclared so binding code that holds only the interface can subscribe.
		/// </summary>
		event PropertyChangedEventHandler PropertyChanged;
    }
}
