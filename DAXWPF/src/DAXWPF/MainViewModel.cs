/*
 * Keeps the app's link to one chosen radio and persists the choices behind it. Settings are loaded
 * into fields at construction, and most setters write them back and save at once. A radio is
 * connected by selecting its serial and calling TryRadioConnect, which runs when the user picks a
 * radio or when discovery adds one that auto-connect remembers. LAN radios connect directly.
 * SmartLink radios first send a connect message through the WAN server, and the connect finishes
 * only when its ready callback returns a handle for the same serial.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using Flex.UiWpfFramework.Mvvm;
using Flex.Util;
using Flex.Smoothlake.FlexLib;
using Flex.Smoothlake.Vita;
using CatWPF.ViewModels;
using System.Collections.Concurrent;
using SmartSDR;
using System.Collections.Specialized;
using SmartSDR.ViewModels;
using System.Reflection;
using DAXWPF.Properties;

namespace DAXWPF
{
  public class MainViewModel : ObservableObject
  {
    private WanServer _wanServer;
    private WanSettingsViewModel _wanSettingsViewModel;
    private bool _closing = false;

    private string _lastBoundGuiClientID;
    private string _lastBoundStationName;
    private string _lastBoundProgramName;
    private RadioViewModel _radioViewModel;
    private RadioListViewModel _radioListViewModel;
    private string _versionWithV;

    public MainViewModel()
    {
      Init();
    }

    /// <summary>
    /// Fields are filled straight from Settings so the saving setters don't write back what was
    /// just read, and PropertyChanged is raised by hand for the bound flags. UpdateConnected runs
    /// while no radio is selected, so the window starts with the not-connected text. The radio list
    /// is created last, and its discovery additions drive auto-connect.
    /// </summary>
    private void Init()
    {
      //Use our assembly version
      string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
      VersionWithV = "v" + version.Substring(0, version.LastIndexOf("."));

      _lastBoundGuiClientID = Settings.Default.LastBoundGuiClientID;
      _lastBoundStationName = Settings.Default.LastBoundStationName;
      _lastBoundProgramName = Settings.Default.LastBoundProgramName;
      _lastConnectedRadioSerial = Settings.Default.LastConnectedRadioSerial;
      _lastConnectedRadioWasSmartLink = Settings.Default.LastConnectedRadioWasSmartLink;

      _autoConnect = Settings.Default.AutoConnect;
      RaisePropertyChanged("AutoConnect");

      _autoConnectSmartLink = Settings.Default.AutoConnectSmartLink;
      RaisePropertyChanged("AutoConnectSmartLink");

      _confirmExit = Settings.Default.ConfirmExit;
      RaisePropertyChanged("ConfirmExit");

      UpdateConnected();
      
      _radioListViewModel = new RadioListViewModel(false, false, "", false, false, null);
      _radioListViewModel.DiscoveredRadios.CollectionChanged += DiscoveredRadios_CollectionChanged;
    }

    /// <summary>
    /// Must run after construction, because the WAN settings view model is given the radio list
    /// built in Init. The connect-ready handler is subscribed before the login view model is
    /// initialised and awaited.
    /// </summary>
    public async Task InitWan(WanServer wanServer)
    {
      //Here we are using our own ClientId and Domain. This is what designates which SmartLink users can connect to DAX.
      Auth0Client auth0 = new Auth0Client("auth-tenant.example", "YOUR_AUTH0_CLIENT_ID");
      Auth0LoginViewModel auth0LoginVM = new Auth0LoginViewModel(auth0);

      _wanServer = wanServer;
      _wanServer.WanRadioConnectReady += _wanServer_WanRadioConnectReady;

      _wanSettingsViewModel = new WanSettingsViewModel(_wanServer, auth0LoginVM, _radioListViewModel, "DAX");
      await auth0LoginVM.Init();
    }

    /// <summary>
    /// Completes a SmartLink connect started by TryRadioConnect. Callbacks with no selected radio,
    /// no Radio object, or a different serial are ignored. The handle must be stored before
    /// ShouldConnect is set, so the connect uses it.
    /// </summary>
    private void _wanServer_WanRadioConnectReady(string wan_connectionhandle, string serial)
    {
      if (_radioViewModel == null)
        return;

      Radio radio = _radioViewModel.Radio;
      if (radio == null)
        return;

      if (radio.Serial != serial)
        return;
        
      radio.WANConnectionHandle = wan_connectionhandle;
      _radioViewModel.ShouldConnect = true;
    }

    public WanSettingsViewModel WanSettingsViewModel
    {
      get { return _wanSettingsViewModel; }
    }

    /// <summary>
    /// Ends the session through the radio list view model.
    /// </summary>
    public void Close()
    {
      _closing = true;
      _radioListViewModel.DisconnectSession();
    }

    /// <summary>
    /// Null is ignored and keeps the previous value, while an empty string is accepted and saved.
    /// The same applies to the two properties below.
    /// </summary>
    public string LastBoundGuiClientID
    {
      get { return _lastBoundGuiClientID; }
      set
      {
        if (value == null)
          return;

        _lastBoundGuiClientID = value;
        Settings.Default.LastBoundGuiClientID = _lastBoundGuiClientID;
        Settings.Default.Save();
      }
    }

    public string LastBoundStationName
    {
      get { return _lastBoundStationName; }
      set
      {
        if (value == null)
          return;

        _lastBoundStationName = value;
        Settings.Default.LastBoundStationName = _lastBoundStationName;
        Settings.Default.Save();
      }
    }

    public string LastBoundProgramName
    {
      get { return _lastBoundProgramName; }
      set
      {
        if (value == null)
          return;

        _lastBoundProgramName = value;
        Settings.Default.LastBoundProgramName = _lastBoundProgramName;
        Settings.Default.Save();
      }
    }

    /// <summary>
    /// This is the selected Radio (ie this is who we are connected to)
    /// </summary>
    public RadioViewModel RadioViewModel
    {
      get { return _radioViewModel; }
      // Assigning the same instance does nothing. A non-null radio is handed the remembered GUI
      // client whenever a client ID is stored, with handle 0 and the saved program and station
      // names. The status text is refreshed for both null and non-null.
      set
      {
        if (_radioViewModel != value)
        {
          _radioViewModel = value;
          RaisePropertyChanged("RadioViewModel");

          if (_radioViewModel != null)
          {
            if (!string.IsNullOrEmpty(_lastBoundGuiClientID))
              _radioViewModel.LastBoundGuiClient = new GUIClient(0, _lastBoundGuiClientID, _lastBoundProgramName, _lastBoundStationName, false, false);
          }
          UpdateConnected();
        }
      }
    }

    /// <summary>
    /// This is a list of all the radios that we were able to discover on the LAN
    /// </summary>
    public RadioListViewModel RadioListViewModel
    {
      get { return _radioListViewModel; }
      set { _radioListViewModel = value; }
    }

    // =================================================================================
    // Connected Status Related events (broadcast to main window)
    // =================================================================================

    #region Connected Status Related events (broadcast to main window)
        
    public delegate void SliceViewModelListChangedEventHandler();
    public event SliceViewModelListChangedEventHandler SliceViewModelListChanged;

    private void OnSliceViewModelListChanged()
    {
      if (SliceViewModelListChanged != null)
        SliceViewModelListChanged();
    }

    public string VersionWithV
    {
      get { return _versionWithV; }
      internal set
      {
        _versionWithV = value;
        RaisePropertyChanged("VersionWithV");
      }
    }

    private string _connectedStr = "Not Connected";
    public string ConnectedStr
    {
      get { return _connectedStr; }
      set
      {
        if (_connectedStr != value)
        {
          _connectedStr = value;
          RaisePropertyChanged("ConnectedStr");
        }
      }
    }

    private string _connectedToolTip;
    public string ConnectedToolTip
    {
      get { return _connectedToolTip; }
      set
      {
        if (_connectedToolTip != value)
        {
          _connectedToolTip = value;
          RaisePropertyChanged("ConnectedToolTip");
        }
      }
    }

    private System.Windows.Media.SolidColorBrush _connectedColorBrush;
    public System.Windows.Media.SolidColorBrush ConnectedColorBrush
    {
      get { return _connectedColorBrush; }
      set
      {
        if (_connectedColorBrush != value)
        {
          _connectedColorBrush = value;
          RaisePropertyChanged("ConnectedColorBrush");
        }
      }
    }

    /// <summary>
    /// The two brushes are single shared instances, so the reference check in ConnectedColorBrush
    /// raises a change only when the state actually flips.
    /// </summary>
    private System.Windows.Media.SolidColorBrush _connectedBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
    private System.Windows.Media.SolidColorBrush _notConnectedBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
    /// <summary>
    /// The tooltip is the model followed by the first non-empty value of nickname, callsign and
    /// serial. For example, model M with an empty nickname and callsign C gives "M C". With no
    /// callsign either, it gives "M" plus the serial.
    /// </summary>
    private void UpdateConnected()
    {
      if (_radioViewModel != null)
      {
        ConnectedStr = "Radio Connected";
        ConnectedColorBrush = _connectedBrush;
        string connectedToolTip = String.Format("{0} ", _radioViewModel.Model);
        if (_radioViewModel.Nickname != null && _radioViewModel.Nickname != "")
          connectedToolTip += _radioViewModel.Nickname;
        else if (_radioViewModel.Callsign != null && _radioViewModel.Callsign != "")
          connectedToolTip += _radioViewModel.Callsign;
        else
          connectedToolTip += _radioViewModel.Serial;
        
        ConnectedToolTip = connectedToolTip;
      }
      else
      {
        ConnectedStr = "Radio Not Connected";
        ConnectedColorBrush = _notConnectedBrush;
        ConnectedToolTip = "Is the radio powered up and on the same network?";
      }
    }
    #endregion

    // =================================================================================
    // Auto Connect Related events
    // =================================================================================

    #region Auto Connect Related

    private string _selectedRadioSerial = "";
    /// <summary>
    /// The serial that auto-connect looks for among discovered radios. An empty value means nothing
    /// is remembered.
    /// </summary>
    private string _lastConnectedRadioSerial = "";
    /// <summary>
    /// A null value is kept in memory but not written to Settings, so the saved serial keeps its
    /// old value.
    /// </summary>
    public string LastConnectedRadioSerial
    {
      get { return _lastConnectedRadioSerial; }
      internal set
      {
        if (_lastConnectedRadioSerial != value)
        {
          _lastConnectedRadioSerial = value;
          if (_lastConnectedRadioSerial != null)
          {
            Settings.Default.LastConnectedRadioSerial = _lastConnectedRadioSerial;
            Settings.Default.Save();
          }
        }
      }
    }

    private bool _lastConnectedRadioWasSmartLink = false;
    public bool LastConnectedRadioWasSmartLink
    {
      get { return _lastConnectedRadioWasSmartLink; }
      internal set
      {
        if (_lastConnectedRadioWasSmartLink != value)
        {
          _lastConnectedRadioWasSmartLink = value;
          Settings.Default.LastConnectedRadioWasSmartLink = _lastConnectedRadioWasSmartLink;
          Settings.Default.Save();
        }
      }
    }

    /// <summary>
    /// Raised before the currently connected radio is told to disconnect when the user picks a
    /// different one.
    /// </summary>
    public EventHandler NewRadioChosen;

    private void OnNewRadioChosen()
    {
      NewRadioChosen?.Invoke(this, null);
    }

    /// <summary>
    /// A null choice only clears the remembered radio. It leaves the current selection and
    /// connection as they are. Otherwise the radio is remembered only when auto-connect is on and
    /// it is a LAN radio, or SmartLink auto-connect is also on. It is then selected and a connect
    /// is attempted.
    /// </summary>
    internal void SetChosenRadio(IRadioViewModelMinimum rvm)
    {
      if (rvm == null)
      {
        LastConnectedRadioSerial = "";
        LastConnectedRadioWasSmartLink = false;
        return;
      }

      if (rvm.Serial != _selectedRadioSerial)
      {
        if ((_radioViewModel != null) && _radioViewModel.Connected)
        {
          OnNewRadioChosen();
          _radioViewModel.Radio.Disconnect();
        }
      }

      if (_autoConnect)
      {
        if ((!rvm.IsWan) || ((rvm.IsWan) && (_autoConnectSmartLink)))
        {
          LastConnectedRadioSerial = rvm.Serial;
          LastConnectedRadioWasSmartLink = rvm.IsWan;
        }
      }

      _selectedRadioSerial = rvm.Serial;
      TryRadioConnect();
    }
    
    /// <summary>
    /// Locks on this instance so that discovery events and user selection can't both start a
    /// connect. Each step that fails returns false without changing state. These steps are: a radio
    /// is already connected, the selection is empty unless SmoothlakeDevFileExists is set, the
    /// serial is not among the discovered radios, the entry is not a RadioViewModel, or the
    /// firmware is below 2.0.0.0. The radio is assigned to RadioViewModel before connecting, so the
    /// status shows it straight away.
    /// </summary>
    private bool TryRadioConnect()
    {
      lock (this)
      {
        if ((_radioViewModel != null) && (_radioViewModel.Connected))
          return false;

        if ((!_radioListViewModel.SmoothlakeDevFileExists) && (_selectedRadioSerial == ""))
          return false;

        IRadioViewModelMinimum rvm = _radioListViewModel.DiscoveredRadios.SafeGetCopy().FirstOrDefault(r => r.Serial == _selectedRadioSerial);
        if (rvm == null)
          return false;

        RadioViewModel rvm2 = rvm as RadioViewModel;
        if (rvm2 == null)
          return false;

        if (rvm2.Version < FlexVersion.Parse("2.0.0.0"))
          return false;

        RadioViewModel = rvm2;
        if (rvm2.IsWan)
        {
          // Random.Next excludes its upper bound, so the hole-punch port falls in 25000–64999.
          Random rand = new Random();
          if (rvm2.Radio.RequiresHolePunch)
            rvm2.Radio.NegotiatedHolePunchPort = rand.Next(25000, 65000);

          //send connect message to the radio
          _wanServer.SendConnectMessageToRadio(rvm2.Serial, rvm2.Radio.NegotiatedHolePunchPort);
          return true; // From here, _wanServer_WanRadioConnectReady() takes over and Radio.ShouldConnect = true
        }

        rvm2.ShouldConnect = true;
        return true;
      }
    }

    /// <summary>
    /// Only additions trigger this. The selection is overwritten with the remembered serial, so a
    /// newly discovered remembered radio replaces any pending choice.
    /// </summary>
    private void DiscoveredRadios_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      if ((e.Action == NotifyCollectionChangedAction.Add) && (ShouldAutoConnect()))
      {
        _selectedRadioSerial = _lastConnectedRadioSerial;
        TryRadioConnect();
      }
    }

    private bool _autoConnect = true;
    public bool AutoConnect
    {
      get { return _autoConnect; }
      // Turning this on remembers the current radio under the same LAN or SmartLink rule as
      // SetChosenRadio. Turning it off also switches SmartLink auto-connect off, which is saved as
      // well, and clears the remembered radio.
      set
      {
        if (_autoConnect != value)
        {
          _autoConnect = value;
          RaisePropertyChanged("AutoConnect");

          Settings.Default.AutoConnect = _autoConnect;
          Settings.Default.Save();

          if (_autoConnect)
          {
            if (_radioViewModel != null)
            {
              RadioViewModel radioViewModel = _radioViewModel;
              if ((!radioViewModel.IsWan) || ((radioViewModel.IsWan) && (_autoConnectSmartLink)))
              {
                LastConnectedRadioSerial = radioViewModel.Serial;
                LastConnectedRadioWasSmartLink = radioViewModel.IsWan;
              }
            }
          }
          else
          {
            AutoConnectSmartLink = false;
            LastConnectedRadioSerial = "";
            LastConnectedRadioWasSmartLink = false;
          }
        }
      }
    }

    private bool _autoConnectSmartLink;
    public bool AutoConnectSmartLink
    {
      get { return _autoConnectSmartLink; }
      // SmartLink auto-connect has effect only together with AutoConnect. When both are on, a
      // connected WAN radio becomes the remembered one. In every other case, including enabling
      // this while AutoConnect is off, the remembered radio is cleared if the current one is WAN.
      set
      {
        if (_autoConnectSmartLink != value)
        {
          _autoConnectSmartLink = value;
          RaisePropertyChanged("AutoConnectSmartLink");

          Settings.Default.AutoConnectSmartLink = _autoConnectSmartLink;
          Settings.Default.Save();

          if ((_autoConnect) && (_autoConnectSmartLink))
          {
            if (_radioViewModel != null)
            {
              RadioViewModel radioViewModel = _radioViewModel;
              if (radioViewModel.IsWan)
              {
                LastConnectedRadioSerial = radioViewModel.Serial;
                LastConnectedRadioWasSmartLink = radioViewModel.IsWan;
              }
            }
          }
          else
          {
            if ((_radioViewModel != null) && (_radioViewModel.IsWan))
            {
              LastConnectedRadioSerial = "";
              LastConnectedRadioWasSmartLink = false;
            }
          }
        }
      }
    }

    private bool _confirmExit = true;
    public bool ConfirmExit
    {
      get { return _confirmExit; }
      set
      {
        if (_confirmExit != value)
        {
          _confirmExit = value;
          RaisePropertyChanged("ConfirmExit");

          Settings.Default.ConfirmExit = _confirmExit;
          Settings.Default.Save();
        }
      }
    }

    /// <summary>
    /// Auto-connect needs all of the following: the flag is on, a serial is remembered, and that
    /// serial is among the discovered radios. A WAN radio additionally needs to have been
    /// remembered as SmartLink, with SmartLink auto-connect still on. For example, a remembered LAN
    /// serial that later shows up over WAN is refused.
    /// </summary>
    private bool ShouldAutoConnect()
    {
      if (_autoConnect == false)
        return false;

      if (_lastConnectedRadioSerial == "")
        return false;

      IRadioViewModelMinimum rvm = _radioListViewModel.DiscoveredRadios.SafeGetCopy().FirstOrDefault(r => r.Serial == _lastConnectedRadioSerial);
      if (rvm == null)
        return false;

      if (rvm.IsWan)
      {
        if ((!_lastConnectedRadioWasSmartLink) || (!_autoConnectSmartLink))
          return false;
      }

      return true;
    }

    #endregion
  }
}
