/*
 * Declares the contract for the list of discovered radios. LAN and WAN discoveries are kept as
 * separate lists beside one combined observable collection, with lookup by serial and selection of
 * a discovered radio and its WAN partner. It also covers disconnecting the session, handling a
 * radio's disconnect and removing all WAN radios.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using System.Collections.Generic;
using System.ComponentModel;
using CatWPF;
using SmartSDR.ViewModels;

namespace SmartSDR.ViewModels
{
    public interface IRadioListViewModel
    {
        #region Public Methods
        void DisconnectSession();
        bool IsRadioWanRegisteredAndOnLan(string serial);
        void Radio_Disconnected(Radio radio);
        void RemoveAllWanRadios();
        #endregion

        #region Events
        event PropertyChangedEventHandler? PropertyChanged;
        #endregion

        bool SmoothlakeDevFileExists { get; set; }
        List<IRadioViewModelMinimum> DiscoveredLanRadios { get; }
        /// <summary>
        /// The combined collection is a SafeObservableCollection, so it raises change
        /// notifications; the LAN and WAN lists are plain Lists and do not.
        /// </summary>
        SafeObservableCollection<IRadioViewModelMinimum> DiscoveredRadios { get; }
        List<IRadioViewModelMinimum> DiscoveredWanRadios { get; }
        IRadioViewModelMinimum SelectedDiscoveredRadio { get; set; }
        IRadioViewModelMinimum SelectedRadioWanPartner { get; set; }
        /// <summary>
        /// Both lookups take a serial string; one returns a bool and the other the matching entry.
        /// </summary>
        bool IsRadioInDiscoveredList(string serial);
        IRadioViewModelMinimum FindRadioInDiscoveredList(string serial);
    }
}
