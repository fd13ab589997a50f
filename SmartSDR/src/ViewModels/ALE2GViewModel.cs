/*
 * Mirrors one radio ALE2G object into bindable properties. Assigning ALE2G swaps the event
 * subscriptions, copies the object's enable, sound, link, config, linked-station and status
 * values, and sorts its existing stations into a self list and an other list. After that, the
 * object's PropertyChanged, station added/removed and AMD events keep those copies and lists
 * current, and AMD messages are re-raised through this class's own Amd event. Commands from the
 * view (enable, sound, link, unlink, LQA poll, self station, AMD send) go to the current ALE2G and
 * are not forwarded while none is assigned.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    public class ALE2GViewModel : ObservableObject
    {
        #region Private Members

        /// <summary>
        /// Serializes swaps of the ALE2G object so two assignments cannot interleave their
        /// unsubscribe, clear and subscribe steps; only the ALE2G setter takes this lock.
        /// </summary>
        readonly object _ale2GLock = new object();

        #endregion // Private members

        #region Properties
        ALE2G _ale2G;

        public ALE2G ALE2G
        {
            get { return _ale2G; }
            set
            {
                lock (_ale2GLock)
                {
                    // Detaches from the previous object first so its later events no longer reach
                    // this view model, and empties both station lists so the old object's stations
                    // are not listed beside the new one's.
                    if (_ale2G != null)
                    {
                        _ale2G.PropertyChanged -= _ale2G_PropertyChanged;
                        _ale2G.ALE2GStationAdded -= _ale2G_ALE2GStationAdded;
                        _ale2G.ALE2GStationRemoved -= _ale2G_ALE2GStationRemoved;
                        _ale2G.ALE2GAmd -= _ale2G_ALE2GAmd;
                        _stationList.Clear();
                        _selfStationList.Clear();
                        _selfStation = null;
                    }
                    _ale2G = value;
                    if (_ale2G != null)
                    {
                        _ale2G.PropertyChanged += _ale2G_PropertyChanged;
                        _ale2G.ALE2GStationAdded += _ale2G_ALE2GStationAdded;
                        _ale2G.ALE2GStationRemoved += _ale2G_ALE2GStationRemoved;
                        _ale2G.ALE2GAmd += _ale2G_ALE2GAmd;

                        // Fields are written directly and announced by name rather than set
                        // through the public setters, so copying Enable and Sound from the object
                        // does not write them back to it.
                        _enable = _ale2G.Enable;
                        RaisePropertyChanged("Enable");

                        _sound = _ale2G.Sound;
                        RaisePropertyChanged("Sound");

                        _link = _ale2G.Link;
                        RaisePropertyChanged("Link");

                        if (_ale2G.StationList != null)
                        {
                            // Enumerates while holding a lock on the object's station list; each
                            // station goes to the self list or the other list according to its
                            // Self flag.
                            lock (_ale2G.StationList)
                            {
                                foreach (ALE2GStation station in _ale2G.StationList)
                                {
                                    addStationToAppropriateList(station);
                                }
                            }
                        }

                        _config = _ale2G.Config;
                        RaisePropertyChanged("Config");

                        _linkedStation = _ale2G.LinkedStation;
                        // A null linked station is shown as the text "Unlinked", while
                        // LinkedStation itself stays null.
                        _displayedLinkedStation = _linkedStation ?? "Unlinked";
                        RaisePropertyChanged("LinkedStation");
                        RaisePropertyChanged("DisplayedLinkedStation");

                        // The derived state flag and self-station text are refreshed before Status
                        // is announced, so anything reacting to Status already sees them current.
                        _status = _ale2G.Status;
                        UpdateStatusProperties();
                        UpdateDisplayedSelfStation();
                        RaisePropertyChanged("Status");
                    }
                }
            }
        }

        // Event handlers

        private void _ale2G_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Events from anything but the currently assigned object are ignored, for example a
            // late notification from an object that has already been swapped out.
            ALE2G ale2g = sender as ALE2G;
            if (ale2g == null)
                return;
            if (ale2g != _ale2G)
                return;
            // Only the listed property names are mirrored; any other name falls through with no
            // effect, and as in the setter, fields are written directly so nothing is sent back to
            // the object.
            switch (e.PropertyName)
            {
                case "Enable":
                    _enable = ale2g.Enable;
                    RaisePropertyChanged("Enable");
                    break;
                case "Link":
                    _link = ale2g.Link;
                    RaisePropertyChanged("Link");
                    break;
                case "Sound":
                    _sound = ale2g.Sound;
                    RaisePropertyChanged("Sound");
                    break;
                case "Status":
                    _status = ale2g.Status;
                    UpdateStatusProperties();
					UpdateDisplayedSelfStation();
					RaisePropertyChanged("Status");
                    break;
                case "Config":
                    _config = ale2g.Config;
                    RaisePropertyChanged("Config");
                    break;
                case "LinkedStation":
                    _linkedStation = ale2g.LinkedStation;
                    _displayedLinkedStation = _linkedStation ?? "Unlinked";
                    RaisePropertyChanged("LinkedStation");
                    RaisePropertyChanged("DisplayedLinkedStation");
                    break;
            }
        }

        private void _ale2G_ALE2GStationAdded(ALE2GStation station)
        {
            addStationToAppropriateList(station);
        }

        private void _ale2G_ALE2GStationRemoved(ALE2GStation station)
        {
            // Removal is tried on both lists because either one may hold the station.
            _stationList.Remove(station);
            _selfStationList.Remove(station);
            // Removing any station marked Self clears the chosen self station, even if a different
            // self station had been chosen.
            if (station.Self)
            {
                _selfStation = null;
                RaisePropertyChanged("SelfStation");
            }
        }

        private void _ale2G_ALE2GAmd(string from_station, string to_station, string msg)
        {
            OnAmd(from_station, to_station, msg);
        }

        /// <summary>
        /// Re-raised for each AMD message the assigned ALE2G reports, with the sender, recipient
        /// and message text passed through unchanged.
        /// </summary>
        public delegate void AmdEventHandler(string from_station, string to_station, string msg);
        public event AmdEventHandler Amd;
        void OnAmd(string from_station, string to_station, string msg)
        {
            Amd?.Invoke(from_station, to_station, msg);
        }

        bool _enable;
        public bool Enable
        {
            get { return _enable; }
            set
            {
                // The value is pushed to the radio object only when it actually changes; with no
                // object assigned, the local value still changes and is announced.
                if (_enable != value)
                {
                    _enable = value;
                    ALE2G ale2g = _ale2G;
                    if (ale2g != null)
                        ale2g.Enable = _enable;
                    RaisePropertyChanged("Enable");
                }
            }
        }

        bool _link;
        public bool Link
        {
            get { return _link; }
        }

        ALE2GStation _selectedStation;
        public ALE2GStation SelectedStation
        {
            get { return _selectedStation; }
            set
            {
                if (_selectedStation != value)
                {
                    _selectedStation = value;
                    RaisePropertyChanged("SelectedStation");
                }
            }
        }

        ALE2GStation _selectedLQAStation;
        public ALE2GStation SelectedLQAStation
        {
            get { return _selectedLQAStation; }
            set
            {
                if (_selectedLQAStation != value)
                {
                    _selectedLQAStation = value;
                    RaisePropertyChanged("SelectedLQAStation");
                }
            }
        }

        string _displayedSelfStation;
        public string DisplayedSelfStation
        {
            get { return _displayedSelfStation; }
        }

        /// <summary>
        /// Reads the status straight from the assigned object and keeps the previous text when
        /// there is no object or no status.
        /// </summary>
        public void UpdateDisplayedSelfStation()
        {
            ALE2G ale2g = _ale2G;
            if (ale2g == null)
                return;
            ALE2GStatus status = ale2g.Status;
            if (status == null)
                return;
            _displayedSelfStation = status.Self;
            RaisePropertyChanged("DisplayedSelfStation");
        }

        string _linkedStation;
        public string LinkedStation
        {
            get { return _linkedStation; }
        }

        string _displayedLinkedStation;
        public string DisplayedLinkedStation
        {
            get { return _displayedLinkedStation; }
        }

        public void SetLink(ALE2GStation station)
        {
            _ale2G?.SetLink(station);
        }

        public void Unlink()
        {
            _ale2G?.Unlink();
        }

        /// <summary>
        /// A null station sends nothing; a station named "ABC" sends the command "ale 2g lqa
        /// poll=ABC".
        /// </summary>
        public void LQAPoll(ALE2GStation station)
        {
            if (station != null)
                _ale2G?.SendConfigCommand("ale 2g lqa poll=" + station.Name);
        }

        /// <summary>
        /// Uses whichever station is currently chosen in SelfStation, and sends nothing when none
        /// is chosen.
        /// </summary>
        public void SetSelfStation()
        {
            ALE2GStation station = _selfStation;
            if (station == null)
                return;
            _ale2G?.SendConfigCommand("ale 2g self=" + station.Name);
        }

        bool _sound;
        public bool Sound
        {
            get { return _sound; }
            set
            {
                if (_sound != value)
                {
                    _sound = value;
                    ALE2G ale2g = _ale2G;
                    if (ale2g != null)
                        ale2g.Sound = _sound;
                    RaisePropertyChanged("Sound");
                }
            }
        }

        bool _stateIsIdleOrSounding;
        public bool StateIsIdleOrSounding
        {
            get { return _stateIsIdleOrSounding; }
            set
            {
                if (_stateIsIdleOrSounding != value)
                {
                    _stateIsIdleOrSounding = value;
                    RaisePropertyChanged("StateIsIdleOrSounding");
                }
            }
        }
        /// <summary>
        /// Starts true; within this class only its own setter changes it.
        /// </summary>
        bool _isModeOff = true;
        public bool IsModeOff
        {
            get { return _isModeOff; }
            set
            {
                if (_isModeOff != value)
                {
                    _isModeOff = value;
                    RaisePropertyChanged("IsModeOff");
                }
            }
        }

        /// <summary>
        /// The state is compared without regard to case: "Sounding" becomes "sounding" and gives
        /// true, while "Linked" gives false. A null or empty state leaves the previous flag as it
        /// was.
        /// </summary>
        public void UpdateStatusProperties()
        {
            ALE2GStatus status = _status;
            if (status == null)
                return;
            string state = status.State;
            if (string.IsNullOrEmpty(state))
                return;
            state = state.ToLower();
            StateIsIdleOrSounding = state == "idle" || state == "sounding";
        }

        public void SendAmd(ALE2GStation station, string msg, bool link)
        {
            _ale2G?.SendAmd(station, msg, link);
        }

        SafeObservableCollection<ALE2GStation> _stationList = new SafeObservableCollection<ALE2GStation>();
        public SafeObservableCollection<ALE2GStation> StationList
        {
            get { return _stationList; }
        }

        SafeObservableCollection<ALE2GStation> _selfStationList = new SafeObservableCollection<ALE2GStation>();
        public SafeObservableCollection<ALE2GStation> SelfStationList
        {
            get { return _selfStationList; }
        }

        ALE2GStation _selfStation;
        public ALE2GStation SelfStation
        {
            get { return _selfStation; }
            set
            {
                if (_selfStation != value)
                {
                    _selfStation = value;
                    RaisePropertyChanged("SelfStation");
                }
            }
        }

        /// <summary>
        /// Each station lands in exactly one list, chosen by its Self flag, and only the matching
        /// list property is announced.
        /// </summary>
        private void addStationToAppropriateList(ALE2GStation station)
        {
            if (station.Self)
            {
                _selfStationList.Add(station);
                RaisePropertyChanged("SelfStationList");
            }
            else
            {
                _stationList.Add(station);
                RaisePropertyChanged("StationList");
            }
        }

        ALE2GStatus _status;
        public ALE2GStatus Status
        {
            get { return _status; }
        }

        ALE2GConfig _config;
        public ALE2GConfig Config
        {
            get { return _config; }
        }

        #endregion // Properties
    }
}
