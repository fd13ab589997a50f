/*
 * Declares what a radio list view model must expose: discovered radios as LAN and WAN lists plus
 * one observable collection, a selected radio and WAN partner, serial-keyed lookups, disconnect
 * operations, and PropertyChanged for bindings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections.Generic;
using FlexLib = Flex.Smoothlake.FlexLib;
using Util = Flex.Util;
using Flex.UiWpfFramework.Controls.Radio;
using Flex.UiWpfFramework.Converters;
using Flex.UiWpfFramework.Mvc;
using Flex.UiWpfFramework.Mvvm;
using Flex.Smoothlake.FlexLib;

using CatWPF.ViewModels;
using ThinAudioGatewayForm;

namespace SmartSDR.ViewModels
{ 
	public interface IRadioListViewModel
	{ 
		Boolean SmoothlakeDevFileExists  { get; set; }
		List<IRadioViewModelMinimum> DiscoveredLanRadios  { get; }
		/// <summary>
		/// Unlike the LAN and WAN members, which are plain Lists, this one is typed as the UI
		/// framework's observable collection.
		/// </summary>
		SafeObservableCollection<IRadioViewModelMinimum> DiscoveredRadios  { get; }
		List<IRadioViewModelMinimum> DiscoveredWanRadios  { get; }
		IRadioViewModelMinimum SelectedDiscoveredRadio  { get; set; }
		IRadioViewModelMinimum SelectedRadioWanPartner  { get; set; }

		void DisconnectSession();
		Boolean IsRadioWanRegisteredAndOnLan(String serial);
		void Radio_Disconnected(Radio radio);
		void RemoveAllWanRadios();

		/// <summary>
		/// Redeclared here so code that holds only the interface can subscribe.
		/// </summary>
		event PropertyChangedEventHandler PropertyChanged;

		Boolean IsRadioInDiscoveredList(String serial);
		IRadioViewModelMinimum FindRadioInDiscoveredList(String serial);
    }
}
