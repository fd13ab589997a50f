/*
 * Keeps the list of radios shown to the user, merged from two sources: LAN discovery events from
 * the static API and WAN lists pushed via WanListReceived. LAN view models live in
 * _discoveredLanRadios, WAN ones in _discoveredWanRadios, and _discoveredRadios is the displayed
 * union, in which a radio found on the LAN hides its WAN entry of the same serial. The three lists
 * are changed under _radioListsLockObj, and every comparison between them is by Serial. After each
 * change the view model may auto-select the sole displayed radio (or, on a front panel, the radio
 * matching an expected MAC address), and UpdateWanPartner keeps SelectedRadioWanPartner pointing
 * at the WAN entry sharing the selected LAN radio's serial.
 */
using Flex.UiWpfFramework.Mvvm;
using Flex.Util;
using Flex.Smoothlake.FlexLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SmartSDR.ViewModels
{
    public class RadioListViewModel : ObservableObject, IRadioListViewModel
    {
        private bool _isMaestroStartup;
        private bool _isMaestro;
        private string _desiredSerial;
        private bool _lowBwConnect;
        private string _expectedFrontPanelMacAddress;
        private bool _smoothlakeDevFileExists;
        private readonly bool _isFrontPanel;

        /// <summary>
        /// The handlers are subscribed before API.Init so no discovery is missed, and radios
        /// already in API.RadioList are then replayed through API_RadioAdded; a radio seen both
        /// ways is added once, because API_RadioAdded skips serials already in the LAN list.
        /// </summary>
        public RadioListViewModel(bool isMaestroStartup = false, bool isMaestro = false, string desiredRadioSerialForMaestro = "", bool lowBwConnect = false, bool isFrontPanel = false, string expectedFrontPanelMacAddress = null)
        {
            _isMaestroStartup = isMaestroStartup;
            _isMaestro = isMaestro;

            // The assembly name is lowercased, so "DAX" and "dax" both match; if a name contains
            // both "cat" and "dax", the CAT branch below wins because it is tested first.
            var name = Assembly.GetExecutingAssembly().GetName().Name.ToLower();
            bool isCatApp = name.Contains("cat");
            bool isDaxApp = name.Contains("dax");

            _desiredSerial = desiredRadioSerialForMaestro;
            _lowBwConnect = lowBwConnect;
            _isFrontPanel = isFrontPanel;
            _expectedFrontPanelMacAddress = expectedFrontPanelMacAddress;

            _discoveredRadios = new SafeObservableCollection<IRadioViewModelMinimum>();
            _discoveredWanRadios = new List<IRadioViewModelMinimum>();
            _discoveredLanRadios = new List<IRadioViewModelMinimum>();

            API.RadioAdded += API_RadioAdded;
            API.RadioRemoved += API_RadioRemoved;
            API.RadioChangedIp += API_RadioChangedIp;
            API.WanListReceived += API_WanListReceived;

            // The flags are checked in priority order: MaestroStartup, front panel, Maestro, CAT,
            // DAX, then the default name.
            if (_isMaestroStartup)
            {
                API.ProgramName = "MaestroStartup";
            }
            else if (_isFrontPanel)
            {
                API.ProgramName = "SmartSDR-M";
            }
            else if (_isMaestro)
            {
                API.ProgramName = "SmartSDR-Maestro";
            }
            else if (isCatApp)
            {
                API.ProgramName = "CAT";
            }
            else if (isDaxApp)
            {
                API.ProgramName = "DAX";
            }
            else
            {
                API.ProgramName = "SmartSDR-Win";
            }

            bool isSmartLinkApp = false;
            bool defaultIsGUI;
            // Only CAT and DAX builds report IsGUI false; isSmartLinkApp is fixed to false here.
            if ((isCatApp || isDaxApp || isSmartLinkApp))
            {
                defaultIsGUI = false;
            }
            else
            {
                defaultIsGUI = true;
            }
            API.IsGUI = defaultIsGUI;
            //Initial check when this view model is created of reachable radios (e.g., list already discovered before this object is running)
            API.Init();
            // ToList takes a snapshot, so radios the API adds during this loop cannot break the
            // enumeration.
            foreach (var radio in API.RadioList.ToList())
            {
                API_RadioAdded(radio);
            }
        }

        /// <summary>
        /// Searches the displayed list, so it also finds WAN-only radios, not only LAN ones.
        /// </summary>
        public bool IsRadioInDiscoveredList(string serial)
        {
            return DiscoveredRadios.FirstOrDefault(rvm => rvm.Serial == serial) != null;
        }

        public IRadioViewModelMinimum FindRadioInDiscoveredList(string serial)
        {
            return DiscoveredRadios.FirstOrDefault(rvm => rvm.Serial == serial);
        }

        private readonly object _radioListsLockObj = new object();

        /// <summary>
        /// The order matters: the WAN list is reconciled first, the displayed list is then rebuilt
        /// from it, and only then is the WAN partner of the current selection looked up again.
        /// </summary>
        private void API_WanListReceived(List<Radio> newWanRadioList)
        {
            UpdateDiscoveredWanRadiosListInPlace(newWanRadioList);
            UpdateDiscoveredRadiosListWithNewWanRadios();
            UpdateWanPartner();

            if (!_isFrontPanel)
            {
                SelectDiscoveredRadioIfItIsTheOnlyOne();
            }
        }

        /// <summary>
        /// Existing view models are kept and updated field by field, so bindings to them stay
        /// valid. Entries whose serial is missing from the new list are removed, and
        /// DiscoveredWanRadios change is raised only when an entry was added or removed, not when
        /// fields changed. A null list leaves everything untouched, while an empty list removes
        /// every entry.
        /// </summary>
        private void UpdateDiscoveredWanRadiosListInPlace(List<Radio> newWanRadioList)
        {
            if (newWanRadioList == null)
            {
                return;
            }

            bool wanListChanged = false;

            foreach (Radio newRadio in newWanRadioList)
            {
                //Want to keep the same object instance and just update what's changed, so the reference to the view model doesn't change.
                IRadioViewModelMinimum existingWanRVM;
                lock (_radioListsLockObj)
                {
                    existingWanRVM = _discoveredWanRadios.FirstOrDefault(x => x.Serial == newRadio.Serial);
                }

                if (existingWanRVM == null)
                {
                    lock (_radioListsLockObj)
                    {
                        IRadioViewModelMinimum newRVM = GetNewRadioViewModel(newRadio);
                        _discoveredWanRadios.Add(newRVM);
                        wanListChanged = true;
                        continue;
                    }
                }

                Radio existingRadio = existingWanRVM.Radio;
                // Runs outside the lock, so field updates on an existing Radio can overlap with
                // other readers of the lists.
                UpdateRadioDiscoveryFields(newRadio, existingRadio);
            }

            lock (_radioListsLockObj)
            {
                // Walks backwards so that removing an item does not shift indices still to be
                // visited.
                for (int i = _discoveredWanRadios.Count - 1; i >= 0; i--)
                {
                    var existingWanRVM = _discoveredWanRadios[i];
                    if (!newWanRadioList.Any(x => x.Serial == existingWanRVM.Serial))
                    {
                        _discoveredWanRadios.Remove(existingWanRVM);
                        wanListChanged = true;
                    }
                }
            }

            if (wanListChanged)
            {
                RaisePropertyChanged("DiscoveredWanRadios");
            }
        }

        /// <summary>
        /// Copies each discovery field only when it differs, so the Radio's setters run only for
        /// values that actually changed; the GUI client list is always handed to
        /// UpdateGuiClientsList.
        /// </summary>
        private void UpdateRadioDiscoveryFields(Radio newRadio, Radio oldRadio)
        {
            if (oldRadio.Nickname != newRadio.Nickname)
            {
                oldRadio.Nickname = newRadio.Nickname;
            }

            if (oldRadio.Callsign != newRadio.Callsign)
            {
                oldRadio.Callsign = newRadio.Callsign;
            }

            if (oldRadio.Status != newRadio.Status)
            {
                oldRadio.Status = newRadio.Status;
            }

            if (oldRadio.GuiClientIPs != newRadio.GuiClientIPs)
            {
                oldRadio.GuiClientIPs = newRadio.GuiClientIPs;
            }

            if (oldRadio.GuiClientHosts != newRadio.GuiClientHosts)
            {
                oldRadio.GuiClientHosts = newRadio.GuiClientHosts;
            }

            if (oldRadio.GuiClientStations != newRadio.GuiClientStations)
            {
                oldRadio.GuiClientStations = newRadio.GuiClientStations;
            }

            if (oldRadio.PublicTlsPort != newRadio.PublicTlsPort)
            {
                oldRadio.PublicTlsPort = newRadio.PublicTlsPort;
            }

            if (oldRadio.PublicUdpPort != newRadio.PublicUdpPort)
            {
                oldRadio.PublicUdpPort = newRadio.PublicUdpPort;
            }

            if (oldRadio.IsPortForwardOn != newRadio.IsPortForwardOn)
            {
                oldRadio.IsPortForwardOn = newRadio.IsPortForwardOn;
            }

            if (oldRadio.Version != newRadio.Version)
            {
                oldRadio.Version = newRadio.Version;
            }

            if (oldRadio.RequiresHolePunch != newRadio.RequiresHolePunch)
            {
                oldRadio.RequiresHolePunch = newRadio.RequiresHolePunch;
            }

            if (oldRadio.NegotiatedHolePunchPort != newRadio.NegotiatedHolePunchPort)
            {
                oldRadio.NegotiatedHolePunchPort = newRadio.NegotiatedHolePunchPort;
            }

            if (oldRadio.MaxLicensedVersion != newRadio.MaxLicensedVersion)
            {
                oldRadio.MaxLicensedVersion = newRadio.MaxLicensedVersion;
            }

            if (oldRadio.LicensedClients != newRadio.LicensedClients)
            {
                oldRadio.LicensedClients = newRadio.LicensedClients;
            }

            if (oldRadio.HasUnknownRadioLicense != newRadio.HasUnknownRadioLicense)
            {
                oldRadio.HasUnknownRadioLicense = newRadio.HasUnknownRadioLicense;
            }

            if (oldRadio.RadioLicenseId != newRadio.RadioLicenseId)
            {
                oldRadio.RadioLicenseId = newRadio.RadioLicenseId;
            }

            if (oldRadio.LowBandwidthConnect != newRadio.LowBandwidthConnect)
            {
                oldRadio.LowBandwidthConnect = newRadio.LowBandwidthConnect;
            }

            oldRadio.UpdateGuiClientsList(newRadio.GuiClients);
        }

        private static IRadioViewModelMinimum GetNewRadioViewModel(Radio r)
        {
            return new RadioViewModel(r);
        }

        private void UpdateDiscoveredRadiosListWithNewWanRadios()
        {
            lock (_radioListsLockObj)
            {
                //Add from WAN, if it's not already on LAN
                foreach (var wanRVM in _discoveredWanRadios)
                {
                    // Despite their names, both flags are true when no match is found; a WAN radio
                    // is shown only if its serial is neither in the LAN list nor already
                    // displayed.
                    bool exists = _discoveredLanRadios.FirstOrDefault(lanRvm => lanRvm.Serial == wanRVM.Serial) == null;
                    bool existsDisplayed = _discoveredRadios.FirstOrDefault(rvm => rvm.Serial == wanRVM.Serial) == null;
                    if (exists && existsDisplayed)
                    {
                        _discoveredRadios.Add(wanRVM);
                    }
                }
            }

            lock (_radioListsLockObj)
            {
                //Remove from displayed radio list (previously found on the WAN but no longer)
                for (int i = _discoveredRadios.SafeCount - 1; i >= 0; i--)
                {
                    if (_discoveredRadios.SafeGetItemAtIndex(i).IsWan)
                    {
                        var existingWanRadio = _discoveredRadios.SafeGetItemAtIndex(i);
                        if (!_discoveredWanRadios.Any(x => x.Serial == existingWanRadio.Serial))
                        {
                            _discoveredRadios.Remove(existingWanRadio);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queues the check on the WPF dispatcher, so the selection is made later on the UI thread;
        /// with no current Application there is no dispatcher and nothing is selected. Exactly one
        /// displayed radio is required, so with 0 or 2 radios the selection is left as it is.
        /// </summary>
        private void SelectDiscoveredRadioIfItIsTheOnlyOne()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }
            //else
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
            {
                lock (_radioListsLockObj)
                {
                    if (_discoveredRadios.SafeCount != 1)
                    {
                        return;
                    }
                    //else
                    SelectedDiscoveredRadio = _discoveredRadios.FirstOrDefault();
                }
            });
        }

        /// <summary>
        /// Feeding an empty list through the normal WAN handler removes every WAN view model, drops
        /// IsWan entries from the displayed list and refreshes the partner, the same as receiving
        /// an empty list from the API.
        /// </summary>
        public void RemoveAllWanRadios()
        {
            API_WanListReceived(new List<Radio>());
        }

        private void API_RadioChangedIp(Radio radio)
        {
        }

        private void API_RadioAdded(Radio radio)
        {
            lock (_radioListsLockObj)
            {
                // True when no LAN entry yet has this serial, which is what makes repeated
                // RadioAdded events for one radio harmless.
                bool foundMatchingSerialInDiscoveredRadios = _discoveredLanRadios.FirstOrDefault(
                        r => r.Serial == radio.Serial) == null;
                // For Maestro builds a FLEX-6700R is ignored; the return leaves the lock and also
                // skips auto-selection.
                if (_isMaestroStartup || _isMaestro)
                {
                    //Ignore the FLEX-6700R, that's a LAN-adjacent device that we don't want to display in this list.
                    if (radio.Model == "FLEX-6700R")
                    {
                        return;
                    }
                }
                if (foundMatchingSerialInDiscoveredRadios)
                {
                    var radioViewModel = GetNewRadioViewModel(radio);
                    _discoveredLanRadios.Add(radioViewModel);
                    _discoveredRadios.Add(radioViewModel);
                    // On a front panel the expected-MAC match replaces the single-radio
                    // auto-select below. Calling it while the lock is held works because C# lock
                    // is re-entrant on the same thread.
                    if (_isFrontPanel)
                    {
                        UpdateFrontPanelMatchedRadio();
                    }

                    //Remove this from the WAN list because it's now on the LAN
                    var wanListMatch = _discoveredRadios.FirstOrDefault(r => r.IsWan && r.Serial == radioViewModel.Serial);
                    if (wanListMatch != null)
                    {
                        _discoveredRadios.Remove(wanListMatch);
                    }
                }
            }

            if (!_isFrontPanel)
            {
                SelectDiscoveredRadioIfItIsTheOnlyOne();
            }
        }

        private void UpdateFrontPanelMatchedRadio()
        {
            lock (_radioListsLockObj)
            {
                SelectedDiscoveredRadio = _discoveredLanRadios.FirstOrDefault(r => string.Equals(r.FrontPanelMacAddress, _expectedFrontPanelMacAddress, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// True only when the serial is present in both the LAN and the WAN list, e.g. a radio
        /// registered remotely and also seen locally.
        /// </summary>
        public bool IsRadioWanRegisteredAndOnLan(string serial)
        {
            lock (_radioListsLockObj)
            {
                bool foundMatchingSerialInLanDiscoveredRadios = _discoveredLanRadios.FirstOrDefault(
                        r => r.Serial == serial) != null;
                bool foundMatchingSerialInWanDiscoveredRadios = _discoveredWanRadios.FirstOrDefault(
                        r => r.Serial == serial) != null;
                if (foundMatchingSerialInLanDiscoveredRadios && foundMatchingSerialInWanDiscoveredRadios)
                {
                    return true;
                }

                return false;
            }
        }

        private void API_RadioRemoved(Radio radio)
        {
            RemoveRadioFromDiscoveredLanRadioList(radio);
        }

        /// <summary>
        /// Same removal as a discovery loss; only the LAN lists change, so if the radio is still in
        /// the WAN list its WAN entry is not shown again until the next WAN list runs
        /// UpdateDiscoveredRadiosListWithNewWanRadios.
        /// </summary>
        public void Radio_Disconnected(Radio radio)
        {
            RemoveRadioFromDiscoveredLanRadioList(radio);
        }

        /// <summary>
        /// The view model is found by serial rather than by Radio instance, so a different Radio
        /// object with the same serial still removes the entry.
        /// </summary>
        private void RemoveRadioFromDiscoveredLanRadioList(Radio radio)
        {
            lock (_radioListsLockObj)
            {
                var radioVm = _discoveredLanRadios.FirstOrDefault(r => r.Serial == radio.Serial);
                if (radioVm != null)
                {
                    _discoveredLanRadios.Remove(radioVm);
                    _discoveredRadios.Remove(radioVm);
                }
            }
        }

        /// <summary>
        /// The setter only stores the value and raises no change notification.
        /// </summary>
        public bool SmoothlakeDevFileExists
        {
            get { return _smoothlakeDevFileExists; }
            set
            {
                _smoothlakeDevFileExists = value;
            }
        }

        private SafeObservableCollection<IRadioViewModelMinimum> _discoveredRadios;
        public SafeObservableCollection<IRadioViewModelMinimum> DiscoveredRadios
        {
            get { return _discoveredRadios; }
        }

        private IRadioViewModelMinimum _selectedDiscoveredRadio;
        /// <summary>
        /// Setting the same instance is a no-op; any new value, null included, refreshes the WAN
        /// partner before notifying, so listeners already see the matching partner.
        /// </summary>
        public IRadioViewModelMinimum SelectedDiscoveredRadio
        {
            get { return _selectedDiscoveredRadio; }
            set
            {
                if (_selectedDiscoveredRadio == value)
                {
                    return;
                }
                _selectedDiscoveredRadio = value;

                UpdateWanPartner();

                RaisePropertyChanged("SelectedDiscoveredRadio");
            }
        }

        /// <summary>
        /// A WAN selection or no selection has no partner. For a LAN selection with serial S, the
        /// partner is the WAN view model with serial S, or null if none.
        /// </summary>
        private void UpdateWanPartner()
        {
            if (_selectedDiscoveredRadio == null || _selectedDiscoveredRadio.IsWan)
            {
                SelectedRadioWanPartner = null;
                return;
            }

            lock (_radioListsLockObj)
            {
                SelectedRadioWanPartner = _discoveredWanRadios.FirstOrDefault(r => r.Serial == _selectedDiscoveredRadio.Serial);
            }
        }

        private IRadioViewModelMinimum _selectedRadioWanPartner;
        public IRadioViewModelMinimum SelectedRadioWanPartner
        {
            get { return _selectedRadioWanPartner; }
            // Notifies on every set, even when the value is unchanged.
            set
            {
                _selectedRadioWanPartner = value;
                RaisePropertyChanged("SelectedRadioWanPartner");
            }
        }

        private List<IRadioViewModelMinimum> _discoveredLanRadios;
        /// <summary>
        /// Returns the same list instance the handlers change under _radioListsLockObj, not a copy.
        /// </summary>
        public List<IRadioViewModelMinimum> DiscoveredLanRadios
        {
            get { return _discoveredLanRadios; }
        }

        private List<IRadioViewModelMinimum> _discoveredWanRadios;
        public List<IRadioViewModelMinimum> DiscoveredWanRadios
        {
            get { return _discoveredWanRadios; }
        }

        /// <summary>
        /// Delegates to the static API, so it affects the whole process session and not just this
        /// view model's lists.
        /// </summary>
        public void DisconnectSession()
        {
            API.CloseSession();
        }
    }
}
