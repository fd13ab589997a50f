/*
 * Mirrors an ALE3G model for the user interface. Assigning the ALE3G property detaches from any
 * previous model, copies the new model's flags, stations, config and status, and subscribes to its
 * change, station and AMD events. Model property changes are copied into private fields and
 * re-raised as view-model notifications, while the Enable and Sound setters push user changes back
 * to the model. The Status object's State and Mode strings are reduced to boolean flags, and a
 * change in the linked flag refreshes the displayed linked-station text and the selected station.
 * Stations flagged Self are held as SelfStation instead of in StationList, and AMD messages are
 * re-raised through the Amd event.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

using System.ComponentModel;

namespace SmartSDR.ViewModels
{
public class ALE3GViewModel : ObservableObject
{
    #region Private members

    /// <summary>
    /// Serialises swaps of the model in the ALE3G setter; the event handlers below do not take this
    /// lock.
    /// </summary>
    private readonly object _ale3GLock = new();

    #endregion Private members

    #region Public Properties

    public ALE3G ALE3G
    {
        get => _ale3G;
        // Order matters: the old handlers are removed and the old stations cleared before the new
        // model is stored, so the previous model can no longer add entries to a list that now
        // belongs to the new one. Sound and LinkedStation are not copied here and only change
        // through later property-changed events.
        set
        {
            lock (_ale3GLock)
            {
                // remove old event handlers
                if (_ale3G != null)
                {
                    _ale3G.PropertyChanged -= _ale3G_PropertyChanged;
                    _ale3G.ALE3GStationAdded -= _ale3G_ALE3GStationAdded;
                    _ale3G.ALE3GStationRemoved -= _ale3G_ALE3GStationRemoved;
                    _ale3G.ALE3GAmd -= _ale3G_ALE3GAmd;

                    _stationList.Clear();
                    _selfStation = null;
                }

                // store the new model
                _ale3G = value;

                // add the new event handlers
                if (_ale3G != null)
                {
                    _ale3G.PropertyChanged += _ale3G_PropertyChanged;
                    _ale3G.ALE3GStationAdded += _ale3G_ALE3GStationAdded;
                    _ale3G.ALE3GStationRemoved += _ale3G_ALE3GStationRemoved;
                    _ale3G.ALE3GAmd += _ale3G_ALE3GAmd;

                    // Fields are written directly and raised by hand, so the Enable setter's
                    // write-back to the model is skipped while loading from it.
                    _enable = _ale3G.Enable;
                    RaisePropertyChanged(nameof(Enable));
                    _link = _ale3G.Link;
                    RaisePropertyChanged(nameof(Link));

                    if (_ale3G.StationList != null)
                    {
                        // Holds the model's own list while replaying it, so stations already
                        // present are routed through createStationList exactly as later
                        // ALE3GStationAdded events are.
                        lock (_ale3G.StationList)
                        {
                            foreach (var s in _ale3G.StationList)
                            {
                                createStationList(s);
                            }
                        }
                    }

                    if (_ale3G.Config != null)
                    {
                        _config = _ale3G.Config;
                        RaisePropertyChanged(nameof(Config));
                    }

                    if (_ale3G.Status != null)
                    {
                        _status = _ale3G.Status;
                        // The derived state flags are refreshed before Status itself is announced.
                        UpdateStatusProperties();
                        RaisePropertyChanged(nameof(Status));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps model property names to the matching field and notification; any name not listed is
    /// ignored.
    /// </summary>
    private void _ale3G_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        var ale3g = sender as ALE3G;
        if (ale3g == null) return;
        // Drops events from any model other than the one currently assigned.
        if (ale3g != _ale3G) return;

        switch (e.PropertyName)
        {
            case "Enable":
                _enable = ale3g.Enable;
                RaisePropertyChanged(nameof(Enable));
                break;
            case "Link":
                _link = ale3g.Link;
                RaisePropertyChanged(nameof(Link));
                break;
            case "Sound":
                _sound = ale3g.Sound;
                RaisePropertyChanged(nameof(Sound));
                break;
            case "Status":
                _status = ale3g.Status;
                UpdateStatusProperties();
                RaisePropertyChanged(nameof(Status));
                break;
            case "Config":
                _config = ale3g.Config;
                RaisePropertyChanged(nameof(Config));
                break;
            case "LinkedStation":
                _linkedStation = ale3g.LinkedStation;
                // The displayed text is rebuilt before the selection search; both read the new
                // linked name.
                UpdateDisplayedLinkedStation();
                UpdateSelectedStation();
                RaisePropertyChanged(nameof(LinkedStation));
                break;
        }
    }

    private void _ale3G_ALE3GStationAdded(ALE3GStation station)
    {
        createStationList(station);
    }

    private void _ale3G_ALE3GStationRemoved(ALE3GStation station)
    {
        // update the lists
        _stationList.Remove(station);

        // The self entry never sits in _stationList, so it is cleared separately.
        if (station.Self)
        {
            _selfStation = null;
            RaisePropertyChanged(nameof(SelfStation));
        }
    }

    private void _ale3G_ALE3GAmd(string from_station, string to_station, string msg)
    {
        OnAmd(from_station, to_station, msg);
    }

    public delegate void AmdEventHandler(string from_station, string to_station, string msg);

    public event AmdEventHandler Amd;

    /// <summary>
    /// Raises Amd with the model's arguments unchanged; with no subscribers nothing happens.
    /// </summary>
    private void OnAmd(string from_station, string to_station, string msg)
    {
        if (Amd != null)
            Amd(from_station, to_station, msg);
    }

    public bool Enable
    {
        get => _enable;
        set
        {
            // Writes through to the model only on a real change; with no model attached the value
            // is kept locally and still raised.
            if (_enable != value)
            {
                _enable = value;
                var ale3g = _ale3G;
                if (ale3g != null) ale3g.Enable = _enable;
                RaisePropertyChanged(nameof(Enable));
            }
        }
    }

    public bool Link => _link;

    public ALE3GStation SelectedStation
    {
        get => _selectedStation;
        set
        {
            if (_selectedStation != value)
            {
                _selectedStation = value;
                RaisePropertyChanged(nameof(SelectedStation));
            }
        }
    }

    /// <summary>
    /// Scans the non-self stations for a Name equal to the linked name. If several match, the last
    /// one wins; if none match, the previous selection stays, yet SelectedStation is raised in
    /// every case. The field is written directly, so the setter's change check is bypassed.
    /// </summary>
    public void UpdateSelectedStation()
    {
        foreach (var station in StationList.SafeGetList())
        {
            if (station.Name == _linkedStation)
            {
                _selectedStation = station;
            }
        }

        RaisePropertyChanged(nameof(SelectedStation));
    }

    public string LinkedStation => _linkedStation;

    public string DisplayedLinkedStation => _displayedLinkedStation;

    public void UpdateDisplayedLinkedStation()
    {
        // Example: with state "linked" and linked name "ABC" this shows "ABC"; with state
        // "scanning" it shows "Unlinked" whatever the linked name is.
        _displayedLinkedStation = (StateIsLinkedOrLinking == true ? _linkedStation : "Unlinked");
        RaisePropertyChanged(nameof(DisplayedLinkedStation));
    }

    public void SetLink(ALE3GStation station)
    {
        _ale3G?.SetLink(station);
    }

    public void Unlink()
    {
        _ale3G?.Unlink();
    }

    public bool Sound
    {
        get => _sound;
        set
        {
            if (_sound != value)
            {
                _sound = value;
                var ale3g = _ale3G;
                if (ale3g != null) ale3g.Sound = _sound;
                RaisePropertyChanged(nameof(Sound));
            }
        }
    }

    public bool StateIsIdleOrScanning
    {
        get => _stateIsIdleOrScanning;
        set
        {
            if (_stateIsIdleOrScanning != value)
            {
                _stateIsIdleOrScanning = value;
                RaisePropertyChanged(nameof(StateIsIdleOrScanning));
            }
        }
    }

    public bool StateIsLinkedOrLinking
    {
        get => _stateIsLinkedOrLinking;
        // Only a real change refreshes the displayed name and the selection, so a status update
        // that keeps the same state does not reselect.
        set
        {
            if (_stateIsLinkedOrLinking != value)
            {
                _stateIsLinkedOrLinking = value;
                UpdateDisplayedLinkedStation();
                UpdateSelectedStation();
                RaisePropertyChanged(nameof(StateIsLinkedOrLinking));
            }
        }
    }

    public bool IsModeOff
    {
        get => _isModeOff;
        set
        {
            if (_isModeOff != value)
            {
                _isModeOff = value;
                RaisePropertyChanged(nameof(IsModeOff));
            }
        }
    }

    /// <summary>
    /// Turns the Status strings into flags. A null status, or an empty State or Mode, leaves every
    /// flag at its last value. ToLower makes the match case-insensitive: State "Scanning" sets
    /// StateIsIdleOrScanning true and StateIsLinkedOrLinking false, and any state outside the four
    /// known words clears both. Mode "OFF" sets IsModeOff.
    /// </summary>
    public void UpdateStatusProperties()
    {
        var ale3g_status = _status;
        if (ale3g_status == null) return;

        var temp = ale3g_status.State;
        if (string.IsNullOrEmpty(temp)) return;

        var temp2 = ale3g_status.Mode;
        if (string.IsNullOrEmpty(temp2)) return;

        temp = temp.ToLower();
        temp2 = temp2.ToLower();

        StateIsIdleOrScanning = (temp == "idle" || temp == "scanning");
        StateIsLinkedOrLinking = (temp == "linked" || temp == "linking");
        IsModeOff = (temp2 == "off");
    }

    public void SendAmd(ALE3GStation station, string msg, bool link)
    {
        _ale3G?.SendAmd(station, msg, link);
    }

    public SafeObservableCollection<ALE3GStation> StationList => _stationList;

    public ALE3GStation SelfStation
    {
        get => _selfStation;
        set
        {
            if (_selfStation != value)
            {
                _selfStation = value;
                RaisePropertyChanged(nameof(SelfStation));
            }
        }
    }

    #endregion Public Properties

    #region Private Methods

    // method to assist in creating the station_list
    private void createStationList(ALE3GStation station)
    {
        // is this the self entry?
        if (station.Self)
        {
            // Self stations replace SelfStation instead of joining the list, which also keeps them
            // out of UpdateSelectedStation's search.
            _selfStation = station;
            RaisePropertyChanged(nameof(SelfStation));
        }
        else
        {
            _stationList.Add(station);
            RaisePropertyChanged(nameof(StationList));
        }
    }

    public ALE3GStatus Status => _status;

    public ALE3GConfig Config => _config;

    #endregion Private Methods

    #region Private members

    private ALE3G _ale3G;
    private bool _enable;
    private bool _link;
    private ALE3GStation _selectedStation;
    private string _linkedStation;
    private string _displayedLinkedStation;
    private bool _sound;
    private bool _stateIsIdleOrScanning;
    /// <summary>
    /// Starts true, so the view treats the mode as off until a status with a non-empty Mode
    /// arrives.
    /// </summary>
    private bool _isModeOff = true;
    private bool _stateIsLinkedOrLinking;
    private SafeObservableCollection<ALE3GStation> _stationList = new();
    private ALE3GStation _selfStation;

    private ALE3GStatus _status;

    private ALE3GConfig _config;

    #endregion Private members
}
}
