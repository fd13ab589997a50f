using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using System.Collections.Generic;
using System.ComponentModel;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// Discovered radios are held as LAN and WAN lists plus one observable collection.
    /// </summary>
    public interface IRadioListViewModel
    {
        bool SmoothlakeDevFileExists { get; set; }
        List<IRadioViewModelMinimum> DiscoveredLanRadios { get; }
        SafeObservableCollection<IRadioViewModelMinimum> DiscoveredRadios { get; }
        List<IRadioViewModelMinimum> DiscoveredWanRadios { get; }
        IRadioViewModelMinimum SelectedDiscoveredRadio { get; set; }
        IRadioViewModelMinimum SelectedRadioWanPartner { get; set; }

        void DisconnectSession();
        bool IsRadioWanRegisteredAndOnLan(string serial);
        void Radio_Disconnected(Radio radio);
        void RemoveAllWanRadios();
#pragma warning disable CS0067
        /// <summary>
        /// Warning CS0067 flags an event that is never used; it is silenced only around this line.
        /// </summary>
        event PropertyChangedEventHandler PropertyChanged;
#pragma warning restore CS0067

        /// <summary>
        /// Radios are looked up by their serial string.
        /// </summary>
        bool IsRadioInDiscoveredList(string serial);
        IRadioViewModelMinimum FindRadioInDiscoveredList(string serial);
    }
}
