/*!   
*   \file AmplifierViewModel.cs
*   \brief Provides a wrapper and proxy interface for the device-bound Amplifier class to WPF elements in the MVVM pattern 
*
*/
using System.ComponentModel;
using Flex.UiWpfFramework.Mvvm;
using Flex.Smoothlake.FlexLib;


namespace SmartSDR.ViewModels
{
    /// <summary>
    /// View model class to allow Amplifier controls to be bound
    /// </summary>
    public class AmplifierViewModel : ObservableObject
    {
        #region Construction
        /// <summary>
        /// Initialize an instance of the AmplifierViewModel class
        /// </summary>
        /// <param name="amp">FlexLib Amplifier class instance to bind</param>
        public AmplifierViewModel( Amplifier amp )
        {
            // A null amp is accepted: no handlers are attached and every property keeps its
            // default.
            _amplifier = amp;

            if (amp != null)
            {
                _amplifier.PropertyChanged += _amplifier_PropertyChanged;
                amp.MeterAdded += _amplifier_MeterAdded;
                amp.MeterRemoved += _amplifier_MeterRemoved;
                // Picks up meters the amplifier already has; later ones arrive through MeterAdded.
                UpdateAmplifierMeters();
                
                // The identity properties have no setters, so the fields are filled directly and
                // each change raised by name.
                _clientHandle = amp.Handle;
                RaisePropertyChanged("ClientHandle");
                
                _model = amp.Model;
                RaisePropertyChanged("Model");

                _serialNumber = amp.SerialNumber;
                RaisePropertyChanged("SerialNumber");

                _isOperate = amp.IsOperate;
                RaisePropertyChanged("IsOperate");

                // IP is set only when the amplifier reports an address; otherwise it stays null.
                if (amp.IP != null)
                {
                    _ip = amp.IP.ToString();
                    RaisePropertyChanged("IP");
                }
            }
        }

        private void TestMeters()
        {
            _fwdPowMeterViewModel = new MeterViewModel(null, 0, 2000);
            _fwdPowMeterViewModel.Value = 0;
            _swrMeterViewModel = new MeterViewModel(null, 1, 2);
            _swrMeterViewModel.Value = 1;
            _tempMeterViewModel = new MeterViewModel(null, 30, 100);
            _tempMeterViewModel.Value = 30;
            _efficiencyMeterViewModel = new MeterViewModel(null, 0, 100);
            _efficiencyMeterViewModel.Value = 0;

            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    _fwdPowMeterViewModel.Value += 100;
                    if (_fwdPowMeterViewModel.Value > 2000)
                        _fwdPowMeterViewModel.Value = 0;

                    _swrMeterViewModel.Value += 0.1;
                    if (_swrMeterViewModel.Value > 2)
                        _swrMeterViewModel.Value = 1;

                    _tempMeterViewModel.Value += 5;
                    if (_tempMeterViewModel.Value > 100)
                        _tempMeterViewModel.Value = 30;

                    _efficiencyMeterViewModel.Value += 5;
                    if (_efficiencyMeterViewModel.Value > 100)
                        _efficiencyMeterViewModel.Value = 0;

                    System.Threading.Thread.Sleep(250);
                }
            });
        }
        #endregion

        #region Cleanup
        /// <summary>
        /// Clean up resources
        /// </summary>
        public void Remove()
		{
			// Runs under a lock on this instance. Handlers are detached first, so no later event
			// rebuilds meters after cleanup.
			lock (this)
			{
				if (_amplifier != null)
				{
					_amplifier.PropertyChanged -= _amplifier_PropertyChanged;
                    _amplifier.MeterAdded -= _amplifier_MeterAdded;
                    _amplifier.MeterRemoved -= _amplifier_MeterRemoved;
                    _amplifier = null;
				}
                
                // Each meter view model is removed, cleared and the change raised so bound views
                // drop it; a second call only raises the notifications again.
                _efficiencyMeterViewModel?.Remove();
                _efficiencyMeterViewModel = null;
                RaisePropertyChanged("EfficiencyMeterViewModel");

                _fwdPowMeterViewModel?.Remove();
                _fwdPowMeterViewModel = null;
                RaisePropertyChanged("FwdPowMeterViewModel");

                _swrMeterViewModel?.Remove();
                _swrMeterViewModel = null;
                RaisePropertyChanged("SwrMeterViewModel");

                _tempMeterViewModel?.Remove();
                _tempMeterViewModel = null;
                RaisePropertyChanged("TempMeterViewModel");

                // The MEffA meter has no view model, so only its DataReady handler needs
                // detaching.
                if (_meffaMeter != null)
                {
                    _meffaMeter.DataReady -= _meffaMeter_DataReady;
                    _meffaMeter = null;
                }
            }
		}
        #endregion

        #region Event Handling
        /// <summary>
        /// The FlexLib Amplifier property has changed.  Update the appropriate property
        /// </summary>
        /// <param name="sender">The object that sent the event</param>
        /// <param name="e">A PropertyChangedEventArgs that includes the name of the changed property</param>
        private void _amplifier_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Events arriving after Remove has cleared the amplifier are ignored.
            if (_amplifier == null)
                return;

            switch (e.PropertyName)
            {
                case "Handle":
                    _clientHandle = _amplifier.Handle;
                    RaisePropertyChanged("ClientHandle");
                    break;

                case "Model":
                    _model = _amplifier.Model;
                    RaisePropertyChanged("Model");
                    break;

                case "SerialNumber":
                    _serialNumber = _amplifier.SerialNumber;
                    RaisePropertyChanged("SerialNumber");
                    break;

                case "IsOperate":
                    // Written to the field instead of IsOperate, whose setter would send the value
                    // back to the amplifier.
                    _isOperate = _amplifier.IsOperate;
                    RaisePropertyChanged("IsOperate");
                    break;

                case "State":
                    // The state is kept only as text; StateStr raises a change only when that text
                    // differs.
                    StateStr = _amplifier.State.ToString();
                    break;
            }
        }


        /// <summary>
        /// A meter was added to the Amplifier.  Update the meter properties
        /// </summary>
        /// <param name="amp">The Amplifier that owns the Meter</param>
        /// <param name="m">The Meter item</param>
        private void _amplifier_MeterAdded(Amplifier amp, Meter m)
        {
            // Rescans every meter by name instead of using m, so any slot whose meter now exists
            // is filled.
            UpdateAmplifierMeters();
        }

        /// <summary>
        /// Update the appropriate property
        /// </summary>
        private void UpdateAmplifierMeters()
        {
            // A local copy keeps the whole scan on one amplifier even if Remove clears the field
            // meanwhile.
            var amplifier = _amplifier;
            if (amplifier == null) 
                return;

            Meter m;
            // A name the amplifier does not have leaves that slot as it was.
            if ((m = amplifier.FindMeterByName("EFF")) != null)
            {
                MeterViewModel old;
                // Unlike the other slots, the efficiency view model is rebuilt whenever EFF is
                // found, even if it would wrap the same meter.
                if ((old = _efficiencyMeterViewModel) != null)
                    old.Remove();

                _efficiencyMeterViewModel = new MeterViewModel(m);
                RaisePropertyChanged("EfficiencyMeterViewModel");
            }

            if ((m = amplifier.FindMeterByName("FWD")) != null)
            {
                MeterViewModel old;
                // Rebuilt only when no view model exists or it wraps a different Meter instance,
                // so repeated scans keep the existing one.
                if ((old = _fwdPowMeterViewModel) == null || old.Meter != m)
                {
                    if (old != null)
                        old.Remove();
                    _fwdPowMeterViewModel = new MeterViewModel(m);
                    RaisePropertyChanged("FwdPowMeterViewModel");
                }
            }

            if ((m = amplifier.FindMeterByName("RL")) != null)
            {
                MeterViewModel old;
                if ((old = _swrMeterViewModel) == null || old.Meter != m)
                {
                    if (old != null)
                        old.Remove();
                    // The RL meter fills the SWR slot and is given 1.0 and 3.0, as the temperature
                    // slot below is given 30.0 and 100.0.
                    _swrMeterViewModel = new MeterViewModel(m, 1.0, 3.0);
                    RaisePropertyChanged("SwrMeterViewModel");
                }
            }

            if ((m = amplifier.FindMeterByName("TEMP")) != null)
            {
                MeterViewModel old;
                if ((old = _tempMeterViewModel) == null || old.Meter != m)
                {
                    if (old != null)
                        old.Remove();
                    _tempMeterViewModel = new MeterViewModel(m, 30.0, 100.0);
                    RaisePropertyChanged("TempMeterViewModel");
                }
            }

            if ((m = amplifier.FindMeterByName("MEffA")) != null)
            {
                Meter old;
                // Compared by reference; the handler moves only when the meter instance changes,
                // so it is never attached twice to the same meter.
                if ((old = _meffaMeter) != m) 
                {
                    if (old != null)
                        old.DataReady -= _meffaMeter_DataReady;

                    _meffaMeter = m;
                    _meffaMeter.DataReady += _meffaMeter_DataReady;
                }
            }
        }

        /// <summary>
        /// MEffA meter data is ready to use
        /// </summary>
        /// <param name="meter">The meter that has a value ready</param>
        /// <param name="data">The value of the meter</param>
        private void _meffaMeter_DataReady(Meter meter, float data)
        {
            if (_meffaValue != data)
            {
                // The float is truncated toward zero, so a reading of 72.9 is stored as 72.
                _meffaValue = (int)data;
                RaisePropertyChanged("MeffaValue");
            }
        }

        /// <summary>
        /// The MEffA meter value
        /// </summary>
        public int MeffaValue
        {
            // Reads 50 until the first MEffA reading arrives.
            get { return _meffaValue; }
        }

        /// <summary>
        /// Remove one of the meters
        /// </summary>
        /// <param name="amp">The Amplifier that owns the Meter</param>
        /// <param name="m">The Meter item</param>
        private void _amplifier_MeterRemoved(Amplifier amp, Meter m)
        {
            // Slots are checked in a fixed order and the search stops at the first whose meter is
            // m, so one removal clears at most one slot.
            if (m == null)
                return;

            MeterViewModel mm;
            if ((mm = _fwdPowMeterViewModel) != null && m == mm.Meter)
            {
                mm.Remove();
                _fwdPowMeterViewModel = null;
                RaisePropertyChanged("FwdPowMeterViewModel");
                return;
            }

            if ((mm = _swrMeterViewModel) != null && m == mm.Meter)
            {
                mm.Remove();
                _swrMeterViewModel = null;
                RaisePropertyChanged("SwrMeterViewModel");
                return;
            }

            if ((mm = _tempMeterViewModel) != null && m == mm.Meter)
            {
                mm.Remove();
                _tempMeterViewModel = null;
                RaisePropertyChanged("TempMeterViewModel");
                return;
            }

            Meter meffa;
            if ((meffa = _meffaMeter) != null && m == meffa)
            {
                meffa.DataReady -= _meffaMeter_DataReady;
                _meffaMeter = null;
                return;
            }

            if ((mm = _efficiencyMeterViewModel) != null && m == mm.Meter)
            {
                mm.Remove();
                _efficiencyMeterViewModel = null;
                RaisePropertyChanged("EfficiencyMeterViewModel");
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Set the operate or standby mode of the amp.
        /// </summary>
        public bool IsOperate
        {
            get { return _isOperate; }
            set
            {
                // Without an amplifier the request is dropped and IsOperate keeps its value;
                // otherwise a change is stored, sent to the amplifier and raised.
                var amp = _amplifier;
                if (amp == null)
                    return;

                if (_isOperate != value)
                {
                    _isOperate = value;
                    amp.IsOperate = _isOperate;
                    RaisePropertyChanged("IsOperate");
                }
            }
        }

        public string StateStr
        {
            get { return _stateStr; }
            set
            {
                if (_stateStr == value)
                    return;

                _stateStr = value;
                RaisePropertyChanged("StateStr");
            }
        }

        /// <summary>
        /// The Forward Power meter
        /// </summary>
        public MeterViewModel FwdPowMeterViewModel
        {
            // Null until an FWD meter is found, and again after it is removed or Remove runs.
            get { return _fwdPowMeterViewModel; }
        }

        /// <summary>
        /// The SWR meter
        /// </summary>
        public MeterViewModel SwrMeterViewModel
        {
            get { return _swrMeterViewModel; }
        }

        /// <summary>
        /// The Temperature meter
        /// </summary>
        public MeterViewModel TempMeterViewModel
        {
            get { return _tempMeterViewModel; }
        }

        /// <summary>
        /// The Amplifier Efficiency meter
        /// </summary>
        public MeterViewModel EfficiencyMeterViewModel
        {
            get { return _efficiencyMeterViewModel; }
        }

        /// <summary>
        /// The Client Handle
        /// </summary>
        public string ClientHandle
        {
            // This and the following identity properties change only through the constructor and
            // the amplifier's PropertyChanged handler.
            get { return _clientHandle; }
        }

        /// <summary>
        /// The Model
        /// </summary>
        public string Model
        {
            get { return _model; }
        }

        /// <summary>
        /// The Serial Number of the amp
        /// </summary>
        public string SerialNumber
        {
            get { return _serialNumber; }
        }

        /// <summary>
        /// The IP Address of the amp
        /// </summary>
        public string IP
        {
            get { return _ip; }
        }
        #endregion

        #region Variables
        /// <summary>
        /// The FlexLib class to wrap
        /// </summary>
        private Amplifier _amplifier;

        private bool _isOperate;
        private string _stateStr;
        /// <summary>
        /// These slots are replaced by UpdateAmplifierMeters and cleared by _amplifier_MeterRemoved
        /// and Remove.
        /// </summary>
        private MeterViewModel _fwdPowMeterViewModel;
        private MeterViewModel _swrMeterViewModel;
        private MeterViewModel _tempMeterViewModel;
        private MeterViewModel _efficiencyMeterViewModel;

        /// <summary>
        /// The raw MEffA meter, kept only to attach and detach its DataReady handler.
        /// </summary>
        private Meter _meffaMeter;
        private int _meffaValue = 50;

        private string _clientHandle;
        private string _model;
        private string _serialNumber;
        private string _ip;
        #endregion
    }
}
