/*
 * Mirrors an ALEComposite model for the UI. Assigning ALEComposite subscribes to the model's
 * PropertyChanged and copies its configurations; later notifications merge configurations, station
 * groups and multipoints by name and copy status values into local properties that raise their own
 * notifications. The selected configuration and SelectedLinkType drive UpdateFilteredCallees,
 * which rebuilds the pickable stations, networks, groups or multipoints. A pick either sets
 * CalleeName or, for a group call, is appended to a comma-joined name list. ALELinkCommand turns
 * the link type and chosen callee(s) into an "ale link" text command sent through the composite,
 * and ALESoundCommand sends a fixed sound command, so ALEComposite must be assigned before these
 * commands or a configuration selection run.
 */
using AsyncAwaitBestPractices.MVVM;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SmartSDR.ViewModels
{
  public class ALECompositeViewModel : ObservableObject
  {
    #region Consts and readonlys
    /// <summary>
    /// Placeholder for the group-call text box; ALELink, the focus commands and
    /// AddStationToGroupList all treat this exact text the same as an empty string.
    /// </summary>
    public static readonly string CalleesInGroupCallDefaultText = "Selected callees in group" + '\u200B';  //NOTE: We added /u200B at the end of the text to fool the textfield IsEmpty function.
    /// <summary>
    /// Label shown above the callee picker for each link type, read through the indexer in the
    /// SelectedLinkType setter, so a link type absent from this table would throw
    /// KeyNotFoundException there; both sounding types get an empty label.
    /// </summary>
    private static readonly ImmutableDictionary<ALELinkType, string> calleeSelectLabels = new Dictionary<ALELinkType, string>()
    {
      { ALELinkType.Sounding1, string.Empty },
      { ALELinkType.Sounding2, string.Empty },
      { ALELinkType.Address, "Select station:" },
      { ALELinkType.GroupCall, "Select station(s):" },
      { ALELinkType.AddressGroup, "Select station group:" },
      { ALELinkType.NetworkCall, "Select network:" },
      { ALELinkType.MultipointCall, "Select multipoint:" },
    }.ToImmutableDictionary<ALELinkType, string>();
    #endregion Consts and readonlys

    #region Fields

    /// <summary>
    /// Taken only by the ALEComposite setter, so swapping models and moving the event subscription
    /// happen as one step; the event handler and other members do not take it.
    /// </summary>
    private readonly object _aleCompositeLock = new object();
    private ALEComposite _aleComposite;
    private SafeObservableCollection<ALEConfiguration> _configurationList = new SafeObservableCollection<ALEConfiguration>();
    private ICommand _aleConfigChangeCommand;
    private ALEConfiguration _selectedALEConfig;
    private bool _ALE2GControlsActive;
    private bool _ALE3GControlsActive;
    private bool _ALE4GControlsActive;
    private string _ALECompositeCurrentStatusLabel = "Not Active";
    private string _ALEGlobalLinkStatus;
    private ALELinkType _selectedLinkType;
    /// <summary>
    /// Refilled in place by UpdateFilteredCallees with Clear and Add, so a binding to this instance
    /// sees each change without a property notification.
    /// </summary>
    private SafeObservableCollection<ALECallee> _filteredCallees = new SafeObservableCollection<ALECallee>();
    private ICommand _aleCalleeChangeCommand;
    private string _calleeName;
    private string _calleesInGroupCall;
    private String _syncStatus = "Not Synced";
    private ICommand _aleLinkTypeChangeCommand;
    private SafeObservableCollection<ALEStationGroup> _stationGroupList = new SafeObservableCollection<ALEStationGroup>();
    private SafeObservableCollection<ALEMultipoint> _multipointList = new SafeObservableCollection<ALEMultipoint>();
    private String _calleeSelectLabel = "No available callees";
    private ICommand _aleLinkCommand;
    /// <summary>
    /// Names picked for a group call, in pick order; CalleesInGroupCall is built by joining these
    /// with commas, and a link type change empties it.
    /// </summary>
    private List<string> calleesInGoup = new List<string>();
    private ICommand _aleSoundCommand;

    #endregion Fields

    #region Constructor

    /// <summary>Initializes a new instance of the <see cref="ALECompositeViewModel" /> class.</summary>
    public ALECompositeViewModel()
    {
    }

    #endregion Constructor

    #region Properties EMBEDDED
    /// <summary>Gets or sets the ale composite.</summary>
    /// <value>The ale composite.</value>
    public ALEComposite ALEComposite
    {
      get => _aleComposite;
      set
      {
        // Detaches from the previous model and empties the configuration list before attaching the
        // new one, so events from the old model stop reaching this view model.
        lock (_aleCompositeLock)
        {
          if (_aleComposite != null)
          {
            _aleComposite.PropertyChanged -= _aleComposite_PropertyChanged;
            // Only configurations are cleared on a swap; station groups, multipoints and the
            // selected configuration keep their old contents.
            _configurationList.Clear();
          }
          _aleComposite = value;
          if (_aleComposite != null)
          {
            _aleComposite.PropertyChanged += _aleComposite_PropertyChanged;
            // A model with a null ConfigurationList leaves the list empty and raises no
            // notification.
            if (_aleComposite.ConfigurationList != null)
            {
              foreach (var config in _aleComposite.ConfigurationList)
                _configurationList.Add(config);
              RaisePropertyChanged("ConfigurationList");
            }
          }
        }
      }
    }

    /// <summary>
    /// Translates model change notifications into view-model state; property names not listed in
    /// the switch are ignored.
    /// </summary>
    private void _aleComposite_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (!(sender is ALEComposite item))
        return;
      // Ignores events from any object other than the current model.
      if (item != _aleComposite)
        return;
      string propertyName = e.PropertyName;
      switch (propertyName)
      {
        case "ConfigurationList":
          {
            // Merges by Name: new names are appended, and a matching entry is removed and the
            // incoming object added at the end. Names missing from the model are never removed.
            // For example, a list [A, B] with incoming [B, C] becomes [A, B', C].
            foreach (var config in item.ConfigurationList)
            { 
              ALEConfiguration foundConfig = ConfigurationList.FirstOrDefault(c => c.Name == config.Name);
              if (foundConfig == null) // new config
              {
                ConfigurationList.Add(config);
              }
              else
              {
                ConfigurationList.Remove(foundConfig);
                var type = foundConfig.Type;
                foundConfig = config;
                // Overwrites Type on the incoming object with the value held by the replaced
                // entry, so the Type seen by the view survives a refresh.
                foundConfig.Type = type;
                ConfigurationList.Add(foundConfig);
              }
            }
            RaisePropertyChanged("ConfigurationList");
          }
          break;
        case "SelectedALEConfig":
          // Assigns the field rather than the property, because the property setter would write
          // the value back to the model.
          _selectedALEConfig = item.SelectedALEConfig;
          RaisePropertyChanged("SelectedALEConfig");
          // The callee list depends on the selected configuration, so it is rebuilt whenever that
          // changes.
          UpdateFilteredCallees();
          break;
        case "ALECompositeCurrentStatusLabel":
          // Goes through the property setter so the view is notified.
          ALECompositeCurrentStatusLabel = item.ALECompositeCurrentStatusLabel;
          break;
        case "ALE2GControlsActive":
          ALE2GControlsActive = item.ALE2GControlsActive;
          break;
        case "ALE3GControlsActive":
          ALE3GControlsActive = item.ALE3GControlsActive;
          break;
        case "ALE4GControlsActive":
          ALE4GControlsActive = item.ALE4GControlsActive;
          break;
        case "ALEGlobalLinkStatus":
          ALEGlobalLinkStatus = item.ALEGlobalLinkStatus;
          break;
        case "StationGroupList":
          {
            // Same merge by Name as configurations, without carrying over any field from the
            // replaced entry.
            foreach (var stationGroup in item.StationGroupList)
            {
              ALEStationGroup foundStationGroup = StationGroupList.FirstOrDefault(c => c.Name == stationGroup.Name);
              if (foundStationGroup == null) // new station group
              {
                StationGroupList.Add(stationGroup);
              }
              else
              {
                StationGroupList.Remove(foundStationGroup);
                foundStationGroup = stationGroup;
                StationGroupList.Add(foundStationGroup);
              }
            }
            RaisePropertyChanged("StationGroupList");
            // UpdateFilteredCallees reads groups and multipoints from the selected configuration,
            // not from these local lists.
            UpdateFilteredCallees();
          }
          break;
        case "MultipointList":
          {
            foreach (var multipoint in item.MultipointList)
            {
              ALEMultipoint foundMultipoint = MultipointList.FirstOrDefault(c => c.Name == multipoint.Name);
              if (foundMultipoint == null) // new multipoint
              {
                MultipointList.Add(multipoint);
              }
              else
              {
                MultipointList.Remove(foundMultipoint);
                foundMultipoint = multipoint;
                MultipointList.Add(foundMultipoint);
              }
            }
            RaisePropertyChanged("MultipointList");
            UpdateFilteredCallees();
          }
          break;
      }
    }
    #endregion

    #region Properties

    public SafeObservableCollection<ALEConfiguration> ConfigurationList
    { get { return _configurationList; } }

    /// <summary>
    /// Rebuilds FilteredCallees from SelectedALEConfig by SelectedLinkType. Address gathers 2G, 3G
    /// and 4G stations from each generation that is both present and valid. GroupCall uses 2G
    /// stations, NetworkCall uses 2G networks, and AddressGroup and MultipointCall need the whole
    /// configuration to be valid. The sounding types leave the list empty.
    /// </summary>
    public void UpdateFilteredCallees()
    {
      _filteredCallees.Clear();
      // With no configuration selected, the list stays empty after the Clear above.
      if (SelectedALEConfig == null)
        return;
      switch (SelectedLinkType)
      {
        case ALELinkType.Address:
          if (SelectedALEConfig.Has2GConfig && SelectedALEConfig.Valid2GConfig)
          {
            foreach (ALE2GStation station in SelectedALEConfig.Stations2G)
              _filteredCallees.Add((ALECallee)station);
          }
          if (SelectedALEConfig.Has3GConfig && SelectedALEConfig.Valid3GConfig)
          {
            foreach (ALE3GStation station in SelectedALEConfig.Stations3G)
              _filteredCallees.Add((ALECallee)station);
          }
          // 4G stations are added only when 4G is both present and valid.
          if (!SelectedALEConfig.Has4GConfig || !SelectedALEConfig.Valid4GConfig)
            break;
          foreach (ALE4GStation station in SelectedALEConfig.Stations4G)
            _filteredCallees.Add((ALECallee)station);
          break;
        case ALELinkType.GroupCall:
          if (!SelectedALEConfig.Has2GConfig || !SelectedALEConfig.Valid2GConfig)
            break;
          foreach (ALE2GStation station in SelectedALEConfig.Stations2G)
            _filteredCallees.Add((ALECallee)station);
          break;
        case ALELinkType.NetworkCall:
          if (!SelectedALEConfig.Has2GConfig || !SelectedALEConfig.Valid2GConfig)
            break;
          foreach (ALE2GNetwork network in SelectedALEConfig.Networks2G)
            _filteredCallees.Add((ALECallee)network);
          break;
        case ALELinkType.AddressGroup:
          // Gated on validity of the whole configuration rather than a single generation.
          if (!SelectedALEConfig.IsValid)
            break;
          foreach (ALEStationGroup stationGroup in SelectedALEConfig.StationGroups)
            _filteredCallees.Add((ALECallee)stationGroup);
          break;
        case ALELinkType.MultipointCall:
          if (!SelectedALEConfig.IsValid)
            break;
          foreach (ALEMultipoint multipoint in SelectedALEConfig.Multipoints)
            _filteredCallees.Add((ALECallee)multipoint);
          break;
      }
    }

    /// <summary>Gets or sets the filtered callees.</summary>
    /// <value>The filtered callees.</value>
    public SafeObservableCollection<ALECallee> FilteredCallees
    {
      get => _filteredCallees;
      set
      {
        // Compares references, so assigning the same collection raises nothing;
        // UpdateFilteredCallees fills whatever collection the field holds at that moment.
        if (value == _filteredCallees)
          return;
        _filteredCallees = value;
        RaisePropertyChanged("FilteredCallees");
      }
    }

    /// <summary>Gets the station group list.</summary>
    /// <value>The station group list.</value>
    public SafeObservableCollection<ALEStationGroup> StationGroupList
    {
      get => _stationGroupList;
      set
      {
        if (value == _stationGroupList)
          return;
        _stationGroupList = value;
        RaisePropertyChanged("StationGroupList");
      }
    }

    /// <summary>Gets the multipoint list.</summary>
    /// <value>The multipoint list.</value>
    public SafeObservableCollection<ALEMultipoint> MultipointList
    {
      get => _multipointList;
      set
      {
        if (value == _multipointList)
          return;
        _multipointList = value;
        RaisePropertyChanged("MultipointList");
      }
    }

    #endregion Properties

    #region Commands
    public ICommand ALEConfigChangeCommand
    {
      get
      {
        // Created on first read and cached; the setter can replace it.
        if (_aleConfigChangeCommand == null)
          _aleConfigChangeCommand = new RelayCommand<object>((param) => ALEConfigChange(param));
        return _aleConfigChangeCommand;
      }
      set { _aleConfigChangeCommand = value; }
    }

    /// <summary>Changes the active ALE config.</summary>
    /// <param name="configName">The name of the ALEConfig to make active.</param>
    private void ALEConfigChange(object configName)
    {
      // Non-string parameters are ignored; a name with no match sets the selection to null, which
      // is then passed to the model.
      if (!(configName is string configNameStr))
        return;
      SelectedALEConfig = ConfigurationList.FirstOrDefault(c => c.Name == configNameStr);
    }

    /// <summary>Gets or sets the selected ale configuration.</summary>
    /// <value>The selected ale configuration.</value>
    public ALEConfiguration SelectedALEConfig
    {
      get => _selectedALEConfig;
      set
      {
        // Selecting the configuration already selected returns early, so nothing is sent to the
        // model.
        if (value == _selectedALEConfig)
          return;
        _selectedALEConfig = value;
        RaisePropertyChanged("SelectedALEConfig");
        // Dereferences the model, so ALEComposite must be set first. This setter does not rebuild
        // the callee list itself.
        _aleComposite.SelectedALEConfig = _selectedALEConfig;
      }
    }

    /// <summary>Gets or sets the ale composite current status label.</summary>
    /// <value>The ale composite current status label.</value>
    public string ALECompositeCurrentStatusLabel
    {
      get => _ALECompositeCurrentStatusLabel;
      set
      {
        // Unlike the other setters, raises a notification even when the value is unchanged.
        _ALECompositeCurrentStatusLabel = value;
        RaisePropertyChanged("ALECompositeCurrentStatusLabel");
      }
    }

    /// <summary>Gets or sets a value indicating whether ale2 g controls active.</summary>
    /// <value>
    ///   <c>true</c> if ale2 g controls active; otherwise, <c>false</c>.</value>
    public bool ALE2GControlsActive
    {
      get => _ALE2GControlsActive;
      set
      {
        if (value == _ALE2GControlsActive)
          return;
        _ALE2GControlsActive = value;
        RaisePropertyChanged("ALE2GControlsActive");
      }
    }

    /// <summary>Gets or sets a value indicating whether ale3 g controls active.</summary>
    /// <value>
    ///   <c>true</c> if ale3 g controls active; otherwise, <c>false</c>.</value>
    public bool ALE3GControlsActive
    {
      get => _ALE3GControlsActive;
      set
      {
        if (value == _ALE3GControlsActive)
          return;
        _ALE3GControlsActive = value;
        RaisePropertyChanged("ALE3GControlsActive");
      }
    }

    /// <summary>Gets or sets a value indicating whether ale4 g controls active.</summary>
    /// <value>
    ///   <c>true</c> if ale4 g controls active; otherwise, <c>false</c>.</value>
    public bool ALE4GControlsActive
    {
      get => _ALE4GControlsActive;
      set
      {
        if (value == _ALE4GControlsActive)
          return;
        _ALE4GControlsActive = value;
        RaisePropertyChanged("ALE4GControlsActive");
      }
    }

    /// <summary>Gets or sets the ale global link status.</summary>
    /// <value>The ale global link status.</value>
    public string ALEGlobalLinkStatus
    {
      get => _ALEGlobalLinkStatus;
      set
      {
        if (value == _ALEGlobalLinkStatus)
          return;
        _ALEGlobalLinkStatus = value;
        RaisePropertyChanged("ALEGlobalLinkStatus");
      }
    }

    /// <summary>Gets or sets the synchronization state.</summary>
    /// <value>The sync status.</value>
    public string SyncStatus
    {
      get => _syncStatus;
      set
      {
        if (value == _syncStatus)
          return;
        _syncStatus = value;
        RaisePropertyChanged(nameof(SyncStatus));
      }
    }

    /// <summary>Gets or sets the selected type of the link.</summary>
    /// <value>The type of the selected link.</value>
    public ALELinkType SelectedLinkType
    {
      get => _selectedLinkType;
      set
      {
        if (value == _selectedLinkType)
          return;
        _selectedLinkType = value;
        RaisePropertyChanged("SelectedLinkType");
        // Changing link type discards group picks; the text is set to empty, not to the
        // placeholder.
        CalleesInGroupCall = string.Empty;
        calleesInGoup.Clear();
        // Reads the new type's label; a type missing from calleeSelectLabels throws here.
        CalleeSelectLabel = calleeSelectLabels[SelectedLinkType];
      }
    }
    public ICommand ALECalleeChangeCommand
    {
      get
      {
        if (_aleCalleeChangeCommand == null)
          _aleCalleeChangeCommand = new RelayCommand<object>((param) => ALECalleeChange(param));
        return _aleCalleeChangeCommand;
      }
      set { _aleCalleeChangeCommand = value; }
    }
    /// <summary>
    /// For group calls the pick is appended to the group list and CalleeName is cleared; for every
    /// other link type the pick replaces CalleeName.
    /// </summary>
    private void ALECalleeChange(object c)
    {
      ALECallee callee = c as ALECallee;
      if (_selectedLinkType == ALELinkType.GroupCall)
      {
        CalleeName = string.Empty;
        AddStationToGroupList(callee.Name);
      }
      else
      {
        CalleeName = callee.Name;
      }
    }

    /// <summary>Gets or sets the name of the callee.</summary>
    /// <value>The name of the callee.</value>
    public string CalleeName
    {
      get => _calleeName;
      set
      {
        if (value == _calleeName)
          return;
        _calleeName = value;
        RaisePropertyChanged("CalleeName");
      }
    }

    /// <summary>Gets or sets the callees in group call.</summary>
    /// <value>The callees in group call.</value>
    public string CalleesInGroupCall
    {
      get => _calleesInGroupCall;
      set
      {
        if (value == _calleesInGroupCall)
          return;
        _calleesInGroupCall = value;
        RaisePropertyChanged("CalleesInGroupCall");
      }
    }

    /// <summary>Gets or sets the ale link type change command.</summary>
    /// <value>The ale link type change command.</value>
    public ICommand ALELinkTypeChangeCommand
    {
      get
      {
        if (_aleLinkTypeChangeCommand == null)
          _aleLinkTypeChangeCommand = new RelayCommand<object>((param) => LinkTypeChange(param));
        return _aleLinkTypeChangeCommand;
      }
      set { _aleLinkTypeChangeCommand = value; }
    }

    /// <summary>Handler to change link type.</summary>
    /// <param name="type">String representation of ALELinkType enum type of link type.</param>
    private void LinkTypeChange(object type)
    {
      // Expects an ALELinkType name as a string; strings that don't parse are ignored. For
      // example, "GroupCall" selects GroupCall and refills the callees with 2G stations. The
      // refill runs even when the parsed type equals the current one.
      string optionStr = type as string;
      if (optionStr == null)
        return;
      if (Enum.TryParse(optionStr, out ALELinkType _type))
      {
        SelectedLinkType = _type;
        UpdateFilteredCallees();
      }
    }

    /// <summary>Gets or sets the ale link command.</summary>
    /// <value>The ale link command.</value>
    public ICommand ALELinkCommand
    {
      get
      {
        if (_aleLinkCommand == null)
          _aleLinkCommand = new AsyncCommand<object>(async (param) => await ALELink());
        return _aleLinkCommand;
      }
      set { _aleLinkCommand = value; }
    }

    /// <summary>Links this instance.</summary>
    private async Task ALELink()
    {
      // Builds the command text. Targeted types append "s=", the target and " a": address type
      // with CalleeName "STN1" gives "ale link s=STN1 a", and a group call with STN1 and STN2
      // gives "ale link s=STN1,STN2 a". Sounding types append fixed literals.
      string str = "ale link ";
      switch (_selectedLinkType)
      {
        case ALELinkType.Sounding2:
          str += "s=@@? a";
          break;
        case ALELinkType.Sounding1:
          str += "s=@?@ a";
          break;
        case ALELinkType.Address:
        case ALELinkType.NetworkCall:
        case ALELinkType.AddressGroup:
        case ALELinkType.MultipointCall:
          // With no callee chosen, a message names what is missing and nothing is sent;
          // AddressGroup falls through to the last label.
          if (string.IsNullOrEmpty(CalleeName))
          {
            string item = ALELinkType.NetworkCall == _selectedLinkType ? "network" : (_selectedLinkType == ALELinkType.Address ? "station" : (ALELinkType.MultipointCall == _selectedLinkType ? "multipoint" : "auto address group name"));
            MessageBox.Show("No " + item + " selected.");
            return;
          }
          str = str + "s=" + CalleeName + " a";
          break;
        case ALELinkType.GroupCall:
          // The placeholder text counts as no selection.
          if (string.IsNullOrEmpty(CalleesInGroupCall) || CalleesInGroupCallDefaultText == CalleesInGroupCall)
          {
            MessageBox.Show("No station(s) selected for group call.");
            return;
          }
          str = str + "s=" + CalleesInGroupCall + " a";
          break;
      }
      // Only SmartSdrCommandErrorException is caught; other exception types reach the async
      // command.
      try
      {
        await _aleComposite.SendConfigCommand(str);
      }
      catch (SmartSdrCommandErrorException) // Ignore smartsdr command errors so the rest of the app will continue working.
      {
      }
    }

    /// <summary>Gets or sets the ale sound command.</summary>
    /// <value>The ale sound command.</value>
    public ICommand ALESoundCommand
    {
      get
      {
        if (_aleSoundCommand == null)
          _aleSoundCommand = new AsyncCommand<object>(async (param) => await ALESound());
        return _aleSoundCommand;
      }
      set { _aleSoundCommand = value; }
    }

    /// <summary>Ales the sound.</summary>
    private async Task ALESound() => await _aleComposite.SendConfigCommand("ale sound=t");

    /// <summary>
    /// Unlike the cached commands above, a new command object is created on every read.
    /// </summary>
    public ICommand CalleesInGroupGotFocusCommand
    {
      get
      {
        return new RelayCommand<object>(_ =>
        {
          // Removes the placeholder when the box gains focus so typed text starts empty.
          if (CalleesInGroupCall == CalleesInGroupCallDefaultText) CalleesInGroupCall = string.Empty;
        });
      }
    }

    public ICommand CalleesInGroupLostFocusCommand
    {
      get
      {
        return new RelayCommand<object>(_ =>
        {
          // Puts the placeholder back when the box loses focus while empty.
          if (string.IsNullOrEmpty(CalleesInGroupCall)) CalleesInGroupCall = CalleesInGroupCallDefaultText;
        });
      }
    }
    /// <summary>
    /// Adds a pick to a group call, ignoring names already in the list. If the text is empty or the
    /// placeholder, the text becomes just the new name even if earlier names remain in the list;
    /// otherwise the text is rebuilt from the whole list. For example, picking STN1, STN2 and STN1
    /// again gives "STN1", then "STN1,STN2", then no change.
    /// </summary>
    private void AddStationToGroupList(string stationName)
    {
      if (calleesInGoup.Contains(stationName))
        return;
      if (CalleesInGroupCall == CalleesInGroupCallDefaultText || string.IsNullOrEmpty(CalleesInGroupCall))
      {
        calleesInGoup.Add(stationName);
        CalleesInGroupCall = stationName;
      }
      else
      {
        calleesInGoup.Add(stationName);
        CalleesInGroupCall = string.Join(",", calleesInGoup.ToArray());
      }
    }

    /// <summary>Gets or sets the callee select label.</summary>
    /// <value>The callee select label.</value>
    public string CalleeSelectLabel
    {
      get => _calleeSelectLabel;
      set
      {
        // Only changed values are stored and announced, so re-selecting a link type with the same
        // label raises nothing.
        if (value == _calleeSelectLabel)
          return;
        _calleeSelectLabel = value;
        RaisePropertyChanged("CalleeSelectLabel");
      }
    }

    #endregion Commands
  }
}
