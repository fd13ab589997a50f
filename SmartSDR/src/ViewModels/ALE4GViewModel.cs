/*
 * Mirrors an ALE4G model for the user interface. Assigning the ALE4G property unhooks the previous
 * model, loads the new model's flags, stations, config and status, and subscribes to its property,
 * station and message events. Model changes are copied into fields and re-raised as notifications,
 * while the Enable and Sound setters send user changes back to the model. The status State string
 * is turned into flags for scanning, linked, offline and whether a message can be sent, and
 * entering or leaving the linked state refreshes the displayed linked name and the selected
 * station. Stations flagged Self are kept out of StationList as SelfStation, and model messages
 * are forwarded through the Msg event.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

using System.ComponentModel;

namespace SmartSDR.ViewModels
{
public class ALE4GViewModel : ObservableObject
{
    #region Private members

    /// <summary>
    /// Guards only the model swap in the ALE4G setter; the handlers run without it.
    /// </summary>
    private readonly object _ale4GLock = new();

    #endregion Private members

    #region Public Methods

    #region Public Properties

    public ALE4G ALE4G
    {
        get => _ale4G;
        set
        {
            // Old handlers come off and the old stations are cleared before the new model is
            // stored, so the previous model can no longer add to this list. Sound and
            // LinkedStation are not copied on assignment and only arrive through the
            // property-changed handler.
            lock (_ale4GLock)
            {
                // remove old event handlers
                if (_ale4G != null)
                {
                    _ale4G.PropertyChanged -= _ale4G_PropertyChanged;
                    _ale4G.ALE4GStationAdded -= _ale4G_ALE4GStationAdded;
                    _ale4G.ALE4GStationRemoved -= _ale4G_ALE4GStationRemoved;
                    _ale4G.ALE4GMsg -= _ale4G_ALE4GMsg;

                    _stationList.Clear();
                    _selfStation = null;
                }

                // store the new model
                _ale4G = value;

                // add the new event handlers
                if (_ale4G != null)
                {
                    _ale4G.PropertyChanged += _ale4G_PropertyChanged;
                    _ale4G.ALE4GStationAdded += _ale4G_ALE4GStationAdded;
                    _ale4G.ALE4GStationRemoved += _ale4G_ALE4GStationRemoved;
                    _ale4G.ALE4GMsg += _ale4G_ALE4GMsg;

                    // Direct field writes with manual notifications, so loading does not echo
                    // these values back to the model through the setters.
                    _enable = _ale4G.Enable;
                    RaisePropertyChanged(nameof(Enable));
                    _link = _ale4G.Link;
                    RaisePropertyChanged(nameof(Link));

                    if (_ale4G.StationList != null)
                    {
                        // Locks the model's list while replaying it; existing stations take the
                        // same path through createStationList as ALE4GStationAdded events.
                        lock (_ale4G.StationList)
                        {
                            foreach (var s in _ale4G.StationList)
                            {
                                createStationList(s);
                            }
                        }
                    }

                    if (_ale4G.Config != null)
                    {
                        _config = _ale4G.Config;
                        RaisePropertyChanged(nameof(Config));
                    }

                    if (_ale4G.Status != null)
                    {
                        _status = _ale4G.Status;
                        // Flags are derived from the new status before Status is announced.
                        UpdateStatusProperties();
                        RaisePropertyChanged(nameof(Status));
                    }
                }
            }
        }
    }

    private void _ale4G_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Ignores events from any sender that is not the currently assigned model, including
        // non-ALE4G senders.
        if (sender is not ALE4G ale4g || ale4g != _ale4G) return;

        switch (e.PropertyName)
        {
            case "Enable":
                _enable = ale4g.Enable;
                RaisePropertyChanged(nameof(Enable));
                break;
            case "Link":
                _link = ale4g.Link;
                RaisePropertyChanged(nameof(Link));
                break;
            case "Sound":
                _sound = ale4g.Sound;
                RaisePropertyChanged(nameof(Sound));
                break;
            case "Status":
                _status = ale4g.Status;
                UpdateStatusProperties();
                RaisePropertyChanged(nameof(Status));
                break;
            case "Config":
                _config = ale4g.Config;
                RaisePropertyChanged(nameof(Config));
                break;
            case "LinkedStation":
                _linkedStation = ale4g.LinkedStation;
                // The display text is rebuilt first, then the station whose Name matches the new
                // linked name is selected.
                UpdateDisplayedLinkedStation();
                UpdateSelectedStation();
                RaisePropertyChanged(nameof(LinkedStation));
                break;
        }
    }

    private void _ale4G_ALE4GStationAdded(ALE4GStation station)
    {
        createStationList(station);
    }

    private void _ale4G_ALE4GStationRemoved(ALE4GStation station)
    {
        // update the lists
        _stationList.Remove(station);
        // The self entry is not kept in _stationList, so clearing it needs its own step and
        // notification.
        if (station.Self)
        {
            _selfStation = null;
            RaisePropertyChanged(nameof(SelfStation));
        }
    }

    private void _ale4G_ALE4GMsg(string from_station, string to_station, string msg)
    {
        OnMsg(from_station, to_station, msg);
    }

    public delegate void MsgEventHandler(string from_station, string to_station, string msg);

    public event MsgEventHandler Msg;

    private void OnMsg(string from_station, string to_station, string msg)
    {
        // Forwards the model's message unchanged; the null-conditional call makes this a no-op
        // with no subscribers.
        Msg?.Invoke(from_station, to_station, msg);
    }

    public bool Enable
    {
        get => _enable;
        set
        {
            // Sends the value to the model only when it changes; without a model the local value
            // still updates and is raised.
            if (_enable != value)
            {
                _enable = value;
                var ale4g = _ale4G;
                if (ale4g != null) ale4g.Enable = _enable;
                RaisePropertyChanged(nameof(Enable));
            }
        }
    }

    public bool Link => _link;

    public ALE4GStation SelectedStation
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
    /// Picks the station whose Name equals the linked name, the last match winning; with no match
    /// the old selection is kept, but SelectedStation is raised regardless. The field is set
    /// directly, so the setter's equality check does not apply.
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
        // Example: state "linking" with linked name "ABC" gives "ABC"; state "offline" gives
        // "Unlinked".
        _displayedLinkedStation = (StateIsLinkedOrLinking == true ? _linkedStation : "Unlinked");
        RaisePropertyChanged(nameof(DisplayedLinkedStation));
    }

    public void SetLink(ALE4GStation station)
    {
        _ale4G?.SetLink(station);
    }

    public void Unlink()
    {
        _ale4G?.Unlink();
    }

    public bool Sound
    {
        get => _sound;
        set
        {
            if (_sound != value)
            {
                _sound = value;
                var ale4g = _ale4G;
                if (ale4g != null) ale4g.Sound = _sound;
                RaisePropertyChanged(nameof(Sound));
            }
        }
    }

    public bool StateIsScanning
    {
        get => _stateIsScanning;
        set
        {
            if (_stateIsScanning != value)
            {
                _stateIsScanning = value;
                RaisePropertyChanged(nameof(StateIsScanning));
            }
        }
    }

    public bool StateIsLinkedOrLinking
    {
        get => _stateIsLinkedOrLinking;
        // The name and selection refresh only when the flag actually flips, so repeated status
        // updates in the same state leave the selection alone.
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

    public bool IsStateOff
    {
        get => _isStateOff;
        set
        {
            if (_isStateOff != value)
            {
                _isStateOff = value;
                RaisePropertyChanged(nameof(IsStateOff));
            }
        }
    }

    public bool CanSendMessage
    {
        get => _canSendMessage;
        set
        {
            if (_canSendMessage != value)
            {
                _canSendMessage = value;
                RaisePropertyChanged(nameof(CanSendMessage));
            }
        }
    }

    /// <summary>
    /// Reduces the status State to flags; a null status or empty State leaves all flags unchanged.
    /// Unlike ALE3G there is no Mode check. Matching is case-insensitive: "Linking" gives
    /// StateIsScanning false, StateIsLinkedOrLinking true, CanSendMessage true and IsStateOff
    /// false, while "offline" sets only IsStateOff and clears CanSendMessage.
    /// </summary>
    public void UpdateStatusProperties()
    {
        var ale4g_status = _status;
        if (ale4g_status == null) return;

        var temp = ale4g_status.State;
        if (string.IsNullOrEmpty(temp)) return;

        temp = temp.ToLower();

        StateIsScanning = (temp == "scanning");
        StateIsLinkedOrLinking = (temp == "linked" || temp == "linking");
        // Sending is allowed in exactly the scanning, linked and linking states; any other state,
        // offline included, disables it.
        CanSendMessage = (temp == "scanning" || temp == "linked" || temp == "linking");
        IsStateOff = (temp == "offline");
    }

    public void SendMsg(ALE4GStation station, string msg, bool link)
    {
        _ale4G?.SendMsg(station, msg, link);
    }

    public SafeObservableCollection<ALE4GStation> StationList => _stationList;

    public ALE4GStation SelfStation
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
    private void createStationList(ALE4GStation station)
    {
        // is this the self entry?
        if (station.Self)
        {
            // A Self station becomes SelfStation rather than a list entry, so it can never be
            // chosen by UpdateSelectedStation.
            _selfStation = station;
            RaisePropertyChanged(nameof(SelfStation));
        }
        else
        {
            _stationList.Add(station);
            RaisePropertyChanged(nameof(StationList));
        }
    }

    public ALE4GStatus Status => _status;

    public ALE4GConfig Config => _config;

    #endregion Private Methods

    #region Private members

    private ALE4G _ale4G;
    private bool _enable;
    private bool _link;
    private ALE4GStation _selectedStation;
    private string _linkedStation;
    private string _displayedLinkedStation;
    private bool _sound;
    private bool _stateIsScanning;
    /// <summary>
    /// Starts true, so the view shows the offline state until a status with a non-empty State
    /// arrives.
    /// </summary>
    private bool _isStateOff = true;
    private bool _stateIsLinkedOrLinking;
    /// <summary>
    /// Starts false, so sending stays disabled until a status reports scanning, linked or linking.
    /// </summary>
    private bool _canSendMessage;
    private SafeObservableCollection<ALE4GStation> _stationList = new();
    private ALE4GStation _selfStation;

    private ALE4GStatus _status;

    private ALE4GConfig _config;

    #endregion Private members

    #endregion Public Methods
}
}
