/*
 * Wraps a Tuner for binding. The constructor subscribes to the tuner's PropertyChanged, MeterAdded
 * and MeterRemoved events and copies each tuner property into a local field through its setter,
 * and the handlers keep those fields in step afterwards. Two meter view models, forward power from
 * the "FWD" meter and SWR from the "RL" meter, are built or replaced as meters appear and cleared
 * when they go. Only IsOperate and IsBypass write back to the tuner; CycleState steps through
 * their combinations and AutoTune asks the tuner to tune. Remove detaches the event handlers and
 * releases the meter view models.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using System;
using System.ComponentModel;
using System.Net;
using System.Windows.Input;

namespace SmartSDR.ViewModels
{
    public class TunerViewModel : ObservableObject
    {
        #region Constructors
        public TunerViewModel(Tuner tuner)
        {
            // A null tuner is kept: no events are subscribed, every property keeps its default,
            // and IsOperate and IsBypass then ignore all writes.
            _tuner = tuner;
            if (tuner != null)
            {
                // Handlers are attached before the values are read, so a change the tuner raises
                // after this point is not lost between subscribing and copying.
                tuner.PropertyChanged += _tuner_PropertyChanged;
                tuner.MeterAdded += _tuner_MeterAdded;
                tuner.MeterRemoved += _tuner_MeterRemoved;

                // Picks up any FWD or RL meter the tuner already has; later ones arrive through
                // MeterAdded.
                UpdateTunerMeters();

                ClientHandle = tuner.Handle;
                SerialNumber = tuner.SerialNumber;
                Version = tuner.Version;
                Nickname = tuner.Nickname;
                Model = tuner.Model;
                OneByThree = tuner.OneByThree;
                IP = tuner.IP;
                Netmask = tuner.Netmask;
                Gateway = tuner.Gateway;
                Dhcp = tuner.Dhcp;

                // Each assignment goes through the public setter, so it raises PropertyChanged
                // and, for RelayC1, RelayC2 and RelayL, also fills the progress value.
                IsTuning = tuner.IsTuning;

                // Unlike the other setters, IsOperate and IsBypass also write to the tuner, so a
                // true value read from the tuner is written straight back to it here.
                IsOperate = tuner.IsOperate;
                IsBypass = tuner.IsBypass;
                // The tuner's state is shown as its ToString text, so a view binds to a string
                // rather than to the state type.
                StateStr = tuner.State.ToString();

                RelayC1 = tuner.RelayC1;
                RelayC2 = tuner.RelayC2;
                RelayL = tuner.RelayL;

                PortAAnt = tuner.PortAAnt;
                PortBAnt = tuner.PortBAnt;

                PttA = tuner.PttA;
                PttB = tuner.PttB;

            }
        }
        #endregion Constructors

        #region Private Helper Methods
        private void TestMeters()
        {
            FwdPowMeterViewModel = new MeterViewModel(null, 0.0, 2000.0);
            FwdPowMeterViewModel.Value = 0.0;

            SwrMeterViewModel = new MeterViewModel(null, 1, 2.0);
            SwrMeterViewModel.Value = 1.0;

            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    FwdPowMeterViewModel.Value += 100.0;
                    if (FwdPowMeterViewModel.Value > 2000.0)
                        FwdPowMeterViewModel.Value = 0.0;
                    SwrMeterViewModel.Value += 0.1;
                    if (SwrMeterViewModel.Value > 2.0)
                        SwrMeterViewModel.Value = 1.0;

                    System.Threading.Thread.Sleep(250);
                }
            });
        }
        #endregion Private Helper Methods

        public void Remove()
        {
            // Locks this instance while detaching; the meter view models are removed and set to
            // null with a notification so bound views drop them.
            lock (this)
            {
                if (_tuner != null)
                {
                    _tuner.PropertyChanged -= _tuner_PropertyChanged;
                    _tuner.MeterAdded -= _tuner_MeterAdded;
                    _tuner.MeterRemoved -= _tuner_MeterRemoved;
                }

                FwdPowMeterViewModel?.Remove();
                FwdPowMeterViewModel = null;
                RaisePropertyChanged("FwdPowMeterViewModel");

                SwrMeterViewModel?.Remove();
                SwrMeterViewModel = null;
                RaisePropertyChanged("SwrMeterViewModel");
            }
        }

        #region Event Handlers
        private void _tuner_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reads the readonly field into a local once; with a null tuner every event is
            // ignored.
            Tuner tuner = _tuner;

            if (tuner == null) return;

            // Each case copies one tuner property through the matching setter, which drops
            // unchanged values; names not listed are ignored. Because the IsOperate and IsBypass
            // setters write to the tuner, those two cases send the reported value back to it.
            switch (e.PropertyName)
            {
                case "Handle":
                    ClientHandle = tuner.Handle;
                    break;

                case "SerialNumber":
                    SerialNumber = tuner.SerialNumber;
                    break;

                case "Version":
                    Version = tuner.Version;
                    break;

                case "Nickname":
                    Nickname = tuner.Nickname;
                    break;

                case "Model":
                    Model = tuner.Model;
                    break;

                case "OneByThree":
                    OneByThree = tuner.OneByThree;
                    break;

                case "IP":
                    IP = tuner.IP;
                    break;

                case "Netmask":
                    Netmask = tuner.Netmask;
                    break;

                case "Gateway":
                    Gateway = tuner.Gateway;
                    break;

                case "IsOperate":
                    IsOperate = tuner.IsOperate;
                    break;

                case "IsBypass":
                    IsBypass = tuner.IsBypass;
                    break;

                case "IsTuning":
                    IsTuning = tuner.IsTuning;
                    break;

                case "State":
                    StateStr = tuner.State.ToString();
                    break;

                case "RelayC1":
                    RelayC1 = tuner.RelayC1;
                    break;

                case "RelayC2":
                    RelayC2 = tuner.RelayC2;
                    break;

                case "RelayL":
                    RelayL = tuner.RelayL;
                    break;

                case "PortAAnt":
                    PortAAnt = tuner.PortAAnt;
                    break;

                case "PortBAnt":
                    PortBAnt = tuner.PortBAnt;
                    break;

                case "Dhcp":
                    Dhcp = tuner.Dhcp;
                    break;

                case "PttA":
                    PttA = tuner.PttA;
                    break;

                case "PttB":
                    PttB = tuner.PttB;
                    break;
            }
        }

        private void _tuner_MeterAdded(Tuner tuner, Meter m)
        {
            // Rescans the tuner instead of using m, so any added meter triggers the same FWD and
            // RL lookup.
            UpdateTunerMeters();
        }

        private void UpdateTunerMeters()
        {
            Tuner tuner = _tuner;
            if (tuner == null)
                return;

            // Meters are looked up by name; when one is missing the current view model is left as
            // it is, and clearing happens only in _tuner_MeterRemoved.
            Meter newFwdPowerMeter = tuner.FindMeterByName("FWD");
            if (newFwdPowerMeter != null)
            {
                MeterViewModel mvm = FwdPowMeterViewModel;
                // Replaces the view model only when there is none or it wraps a different Meter
                // object, removing the old one first; seeing the same meter again leaves it
                // untouched.
                if (mvm == null || mvm.Meter != newFwdPowerMeter)
                {
                    if (mvm != null) mvm.Remove();
                    FwdPowMeterViewModel = new MeterViewModel(newFwdPowerMeter);
                    RaisePropertyChanged("FwdPowMeterViewModel");
                }
            }

            // The same local is reused for the RL meter, which backs the SWR view model.
            newFwdPowerMeter = tuner.FindMeterByName("RL");
            if (newFwdPowerMeter != null)
            {
                MeterViewModel mvm = SwrMeterViewModel;
                if (mvm == null || mvm.Meter != newFwdPowerMeter)
                {
                    if (mvm != null) mvm.Remove();
                    // The SWR view model is built with 1.0 and 3.0 as extra constructor arguments,
                    // while the forward power one gets the meter alone.
                    SwrMeterViewModel = new MeterViewModel(newFwdPowerMeter, 1.0, 3.0);
                    RaisePropertyChanged("SwrMeterViewModel");
                }
            }
        }

        private void _tuner_MeterRemoved(Tuner tuner, Meter m)
        {
            // Meters are matched by reference; only the first matching slot is cleared before
            // returning, and a meter that backs neither view model is ignored.
            if (m == null)
                return;

            MeterViewModel mvm = FwdPowMeterViewModel;
            if (mvm != null && m == mvm.Meter)
            {
                mvm.Remove();
                FwdPowMeterViewModel = null;
                RaisePropertyChanged("FwdPowMeterViewModel");
                return;
            }

            mvm = SwrMeterViewModel;
            if (mvm != null && m == mvm.Meter)
            {
                mvm.Remove();
                SwrMeterViewModel = null;
                RaisePropertyChanged("SwrMeterViewModel");
                return;
            }
        }

        #endregion Event Handlers

        #region Public Properties
        public bool IsOperate
        {
            get { return _isOperate; }
            set
            {
                Tuner tuner = _tuner;
                // With no tuner the write is ignored and the field keeps its value.
                if (tuner == null) return;

                // The field is set before the tuner, and PropertyChanged is raised only when the
                // value actually changed.
                if (_isOperate != value)
                {
                    _isOperate = value;
                    tuner.IsOperate = _isOperate;
                    RaisePropertyChanged("IsOperate");
                }
            }
        }

        public bool IsBypass
        {
            get { return _isBypass; }
            set
            {
                Tuner tuner = _tuner;
                if (tuner == null) return;

                if (_isBypass != value)
                {
                    _isBypass = value;
                    tuner.IsBypass = _isBypass;
                    RaisePropertyChanged("IsBypass");
                }
            }
        }

        public bool IsTuning
        {
            get { return _isTuning; }
            set
            {
                // Not forwarded to the tuner; tuning state only comes in from the tuner's
                // "IsTuning" change.
                if(_isTuning != value)
                {
                    _isTuning = value;
                    RaisePropertyChanged("IsTuning");
                }
            }
        }

        public string StateStr
        {
            get { return _stateStr; }
            set
            {
                if (_stateStr == value) return;
                _stateStr = value;
                RaisePropertyChanged("StateStr");
            }
        }

        /// <summary>
        /// Created lazily on first read and cached; the setter replaces it.
        /// </summary>
        public ICommand CycleStateCommand
        {
            get 
            { 
                return _cycleStateCommand ?? 
                    (_cycleStateCommand = new RelayCommand<object>((param) => 
                        { 
                            CycleState(); 
                        })); 
            }
            set { _cycleStateCommand = value; }
        }

        /// <summary>
        /// Steps through three states: operate off becomes operate on with bypass off, operate on
        /// with bypass off becomes bypass on, and both on become both off. Starting from both
        /// false, three calls give (true, false), (true, true), then (false, false). With no tuner
        /// the setters ignore every write, so the state never moves.
        /// </summary>
        public void CycleState()
        {
            if (!_isOperate)
            {
                IsOperate = true;
                IsBypass = false;
            }
            else if (!_isBypass)
            {
                IsBypass = true;
            }
            else
            {
                IsOperate = false;
                IsBypass = false;
            }
        }

        public ICommand AutoTuneCommand
        {
            get
            {
                return _autoTuneCommand ??
                    (_autoTuneCommand = new RelayCommand<object>((param) =>
                    {
                        AutoTune();
                    }));
            }
            set { _autoTuneCommand = value; }
        }

        public void AutoTune()
        {
            Tuner tuner = _tuner;
            // Raising IsTuning without changing _isTuning only makes bindings re-read the current
            // value; the flag itself changes when the tuner reports IsTuning.
            tuner?.AutoTune();
            RaisePropertyChanged("IsTuning");
        }

        public int RelayC1
        {
            get { return _relayC1; }
            set
            {
                if (_relayC1 == value) return;
                _relayC1 = value;
                RaisePropertyChanged("RelayC1");

                // Scales the relay value so 255 maps to 100: _relayC1 * 100 is integer math, then
                // division by 255.0 keeps the fraction, so 128 gives 12800 / 255.0, about 50.2.
                RelayC1ProgressValue = _relayC1 * 100 / 255.0;
            }
        }

        public double RelayC1ProgressValue
        {
            get { return _relayC1ProgressValue; }
            set
            {
                if (_relayC1ProgressValue != value)
                {
                    _relayC1ProgressValue = value;
                    RaisePropertyChanged("RelayC1ProgressValue");
                }
            }
        }

        public int RelayC2
        {
            get { return _relayC2; }
            set
            {
                if (_relayC2 == value) return;
                _relayC2 = value;
                RaisePropertyChanged("RelayC2");

                // Same scaling as RelayC1: 51 gives 5100 / 255.0 = 20.
                RelayC2ProgressValue = _relayC2 * 100 / 255.0;
            }
        }

        private double _relayC2ProgressValue;
        public double RelayC2ProgressValue
        {
            get { return _relayC2ProgressValue; }
            set
            {
                if (_relayC2ProgressValue != value)
                {
                    _relayC2ProgressValue = value;
                    RaisePropertyChanged("RelayC2ProgressValue");
                }
            }
        }

        public int RelayL
        {
            get { return _relayL; }
            set
            {
                if (_relayL == value) return;
                _relayL = value;
                RaisePropertyChanged("RelayL");

                // Same scaling for RelayL: 0 gives 0 and 255 gives 100.
                RelayLProgressValue = _relayL * 100 / 255.0;
            }
        }

        private double _relayLProgressValue;
        public double RelayLProgressValue
        {
            get { return _relayLProgressValue; }
            set
            {
                if (_relayLProgressValue != value)
                {
                    _relayLProgressValue = value;
                    RaisePropertyChanged("RelayLProgressValue");
                }
            }
        }

        public bool PttA
        {
            get { return _pttA; }
            set
            {
                if (_pttA == value) return;
                _pttA = value;
                RaisePropertyChanged("PttA");
                // Ptt is computed from PttA, PttB and OneByThree, so each of those setters also
                // raises "Ptt" for bindings to re-read it.
                RaisePropertyChanged("Ptt");
            }
        }

        public bool PttB
        {
            get { return _pttB; }
            set
            {
                if (_pttB == value) return;
                _pttB = value;
                RaisePropertyChanged("PttB");
                RaisePropertyChanged("Ptt");
            }
        }

        public bool Ptt
        {
            // When OneByThree is true only PttA counts; otherwise either port does. With PttA
            // false and PttB true this gives false when OneByThree is true and true when it is
            // false.
            get { return _one_by_three ? PttA : (PttA || PttB); }
        }

        /// <summary>
        /// Set only inside this class; each replacement is followed by an explicit
        /// RaisePropertyChanged, since the auto-property raises none itself.
        /// </summary>
        public MeterViewModel FwdPowMeterViewModel { get; private set; }
        public MeterViewModel SwrMeterViewModel { get; private set; }

        public string ClientHandle
        {
            get { return _clientHandle; }
            private set
            {
                if (_clientHandle == value) return;
                _clientHandle = value;
                RaisePropertyChanged("ClientHandle");
            }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            private set
            {
                if (_serialNumber == value) return;
                _serialNumber = value;
                RaisePropertyChanged("SerialNumber");
            }
        }

        public string Version
        {
            get { return _version; }
            private set
            {
                if (_version == value) return;
                _version = value;
                RaisePropertyChanged("Version");
            }
        }

        public string Nickname
        {
            get { return _nickname; }
            private set
            {
                if (_nickname == value) return;
                _nickname = value;
                RaisePropertyChanged("Nickname");
            }
        }

        public string Model
        {
            get { return _model; }
            private set
            {
                if (_model == value) return;
                _model = value;
                RaisePropertyChanged("Model");
            }
        }

        public bool OneByThree
        {
            get { return _one_by_three; }
            private set
            {
                if (_one_by_three == value) return;
                _one_by_three = value;
                RaisePropertyChanged("OneByThree");
                RaisePropertyChanged("Ptt");
            }
        }

        public IPAddress IP
        {
            get { return _ip; }
            private set
            {
                // IPAddress is compared by reference here, so a new but equal address object still
                // replaces the field and raises a change.
                if (_ip == value) return;
                _ip = value;
                RaisePropertyChanged("IP");
            }
        }

        public IPAddress Netmask
        {
            get { return _netmask; }
            private set
            {
                if (_netmask == value) return;
                _netmask = value;
                RaisePropertyChanged("Netmask");
            }
        }

        public IPAddress Gateway
        {
            get { return _gateway; }
            private set
            {
                if (_gateway == value) return;
                _gateway = value;
                RaisePropertyChanged("Gateway");
            }
        }

        public string PortAAnt
        {
            get { return _port_a_ant; }
            private set
            {
                if (_port_a_ant == value) return;
                _port_a_ant = value;
                RaisePropertyChanged("PortAAnt");
            }
        }

        public string PortBAnt
        {
            get { return _port_b_ant; }
            private set
            {
                if (_port_b_ant == value) return;
                _port_b_ant = value;
                RaisePropertyChanged("PortBAnt");
            }
        }

        public bool Dhcp
        {
            get { return _dhcp; }
            // The public setter only stores and notifies; unlike IsOperate it does not write to
            // the tuner.
            set
            {
                if (_dhcp == value) return;
                _dhcp = value;
                RaisePropertyChanged("Dhcp");
            }
        }

        #endregion Public Properties

        #region Private Variables
        /// <summary>
        /// The wrapped tuner; readonly, so it never changes after construction, and it may be null.
        /// </summary>
        readonly Tuner _tuner;

        private bool _isOperate;
        private bool _isBypass;
        private bool _isTuning;
        private string _stateStr;

        private ICommand _cycleStateCommand;
        private ICommand _autoTuneCommand;
        
        private int _relayC1;
        public double _relayC1ProgressValue;
        
        private int _relayC2;

        private int _relayL;
        private bool _pttA;
        private bool _pttB;

        private string _clientHandle;
        private string _serialNumber;
        private string _version;
        private string _nickname;
        private string _model;
        private bool _one_by_three;
        private IPAddress _ip;
        private IPAddress _netmask;
        private IPAddress _gateway;
        private bool _dhcp;

        /// <summary>
        /// Port antenna names start as empty strings, which they stay when no tuner is given.
        /// </summary>
        private string _port_a_ant = "";
        private string _port_b_ant = "";
        #endregion Private Variables
    }
}
