/*
 * Mirrors an amplifier reached through a HAAPI object into bindable properties for a WPF view.
 * Assigning Haapi copies the amplifier's current frequency, gain, transmit state, mode and
 * software version, then subscribes to its property changes, fault and warning events, and
 * meter-data events. Meter events skip NaN samples and feed setters that round the value and
 * notify only when the rounded value differs. Faults and warnings are prepended as timestamped
 * strings to one shared collection, with counters that drive IsFaulted and IsWarning. The reset
 * command and AmpIsOperate send commands back through the same HAAPI object.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Flex.UiWpfFramework.Mvvm;
using Flex.Smoothlake.FlexLib;

namespace SmartSDR.ViewModels
{
    public class HAAPIViewModel : ObservableObject
    {
        public const double AMP_MAX_SWR = 3;
        #region Construction / Destruction

        /// <summary>
        /// The radio argument is not stored. The Haapi setter does all subscribing, then
        /// ClearFaultsAndWarnings zeroes the counters and list and leaves IsFaulted and IsWarning
        /// false. A null haapi leaves everything at defaults, because the setter does nothing when
        /// both the value and the field are null.
        /// </summary>
        public HAAPIViewModel(Radio radio, HAAPI haapi)
        {
            Haapi = haapi;
            ClearFaultsAndWarnings();
        }

        private HAAPI _haapi;
        public HAAPI Haapi
        {
            get { return _haapi; }
            set
            {
                // The lock on this instance serializes concurrent assignments, so two threads
                // cannot interleave their subscribe or unsubscribe sequences.
                lock (this)
                {
                    if (value != null)
                    {
                        _haapi = value;
                        var haapi = _haapi;
                        // The snapshot is copied before subscribing, so the view shows current
                        // values before the first change event arrives; each copy goes through the
                        // rounding setter.
                        AmpFrequency = haapi.AmpFrequency;
                        AmpModuleGain = haapi.AmpModuleGain;
                        AmpXmitState = haapi.AmpXmitState;
                        AmpMode = haapi.AmpMode;
                        AmpSoftwareVersion = haapi.AmpSoftwareVersion;
                        
                        haapi.PropertyChanged += Haapi_PropertyChanged;
                        haapi.HaapiFault += new HAAPI.HaapiFaultEventHandler(OnHaapiFault);
                        haapi.HaapiWarning += new HAAPI.HaapiWarningEventHandler(OnHaapiWarning);
                        haapi.HaapiWarningCleared += new HAAPI.HaapiWarningClearedEventHandler(OnHaapiWarningCleared);
                        haapi.HaapiHVDataReady += new HAAPI.MeterDataReadyEventHandler(AmpHV_DataReady);
                        haapi.HaapiCurrentDataReady += new HAAPI.MeterDataReadyEventHandler(AmpCurrent_DataReady);

                        haapi.HaapiTempPsuDataReady += new HAAPI.MeterDataReadyEventHandler(PSUTemp_DataReady);
                        haapi.HaapiTempPa0DataReady += new HAAPI.MeterDataReadyEventHandler(PA0Temp_DataReady);
                        haapi.HaapiTempPa1DataReady += new HAAPI.MeterDataReadyEventHandler(PA1Temp_DataReady);
                        
                        haapi.HaapiTempDrvADataReady += new HAAPI.MeterDataReadyEventHandler(DRVATemp_DataReady);
                        haapi.HaapiTempDrvBDataReady += new HAAPI.MeterDataReadyEventHandler(DRVBTemp_DataReady);
                        
                        haapi.HaapiTempCombDataReady += new HAAPI.MeterDataReadyEventHandler(COMBTemp_DataReady);
                        haapi.HaapiTempHpfDataReady += new HAAPI.MeterDataReadyEventHandler(HPFTemp_DataReady);
                        haapi.HaapiFwdPwrDataReady += new HAAPI.MeterDataReadyEventHandler(FwdPwr_DataReady);
                        haapi.HaapiVswrDataReady += new HAAPI.MeterDataReadyEventHandler(Vswr_DataReady);

                    }
                    else if (_haapi != null)
                    {
                        // Assigning null only detaches every handler from the currently held
                        // object; the stored reference itself is left in place.
                        var haapi = _haapi;
                        haapi.PropertyChanged -= Haapi_PropertyChanged;
                        haapi.HaapiFault -= OnHaapiFault;
                        haapi.HaapiWarning -= OnHaapiWarning;
                        haapi.HaapiWarningCleared -= OnHaapiWarningCleared;
                        haapi.HaapiHVDataReady -= AmpHV_DataReady;
                        haapi.HaapiCurrentDataReady -= AmpCurrent_DataReady;
                        haapi.HaapiTempPsuDataReady -= PSUTemp_DataReady;
                        haapi.HaapiTempPa0DataReady -= PA0Temp_DataReady;
                        haapi.HaapiTempPa1DataReady -= PA1Temp_DataReady;
                        haapi.HaapiTempDrvADataReady -= DRVATemp_DataReady;
                        haapi.HaapiTempDrvBDataReady -= DRVBTemp_DataReady;
                        haapi.HaapiTempCombDataReady -= COMBTemp_DataReady;
                        haapi.HaapiTempHpfDataReady -= HPFTemp_DataReady;
                        haapi.HaapiFwdPwrDataReady -= FwdPwr_DataReady;
                        haapi.HaapiVswrDataReady -= Vswr_DataReady;
                    }
                }
            }
        }

        /// <summary>
        /// Works only because HAAPI's property names are identical to this class's names, which
        /// nameof produces here. The value is re-read from _haapi through this class's rounding
        /// setter. Any other property name, such as meter values that arrive by their own events,
        /// is ignored.
        /// </summary>
        private void Haapi_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_haapi == null) return;
            switch (e.PropertyName)
            {
                case nameof(AmpFrequency):
                    AmpFrequency = _haapi.AmpFrequency;
                    break;
                case nameof(AmpModuleGain):
                    AmpModuleGain = _haapi.AmpModuleGain;
                    break;
                case nameof(AmpXmitState):
                    AmpXmitState = _haapi.AmpXmitState; 
                    break;
                case nameof(AmpMode):
                    AmpMode = _haapi.AmpMode;
                    break;
                case nameof(AmpSoftwareVersion):
                    AmpSoftwareVersion = _haapi.AmpSoftwareVersion;
                    break;
                default: break;
            }
        }
        #endregion // Construction / Destruction
        #region Amp Data Observables

        /// <summary>
        /// Backing fields hold already-rounded or converted values, so the equality checks in the
        /// setters compare like with like.
        /// </summary>
        private float _ampFwdPwr;
        private float _ampVswr;
        private float _ampFrequency;
        private float _ampModuleGain;
        private string _ampSoftwareVersion;
        private float _ampHv;
        private float _ampMainCurrent;
        private float _ampTemperaturePsu;
        private float _ampTemperaturePa0;
        private float _ampTemperaturePa1;
        private float _ampTemperatureComb;
        private float _ampTemperatureDrvA;
        private float _ampTemperatureDrvB;
        private float _ampTemperatureHpf;
        private bool _ampXmitState;
        private AmplifierMode _ampMode;
        private bool _ampIsOperate;

        /// <summary>
        /// Observable Property - AMP Forward Power in Watts
        /// </summary>
        public float AmpFwdPwr
        {
            get =>  _ampFwdPwr;
            set
            {
                // Amp Meters are logging power
                var ptw = (float)Math.Round(Math.Pow(10,(value-30d)/10d));
                // The comparison uses the converted watt value, so dBm changes that round to the
                // same whole watt raise no notification.
                if (ptw == _ampFwdPwr) return;
                _ampFwdPwr = ptw;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Observable Property - AMP VSWR,  It is a unitless ratio
        /// (The ratio of the complex (reflected signal voltage / forward signal voltage))
        /// </summary>
        public float AmpVswr
        {
            get => _ampVswr;
            set
            {
                // Rounded to two decimals, so 1.234 becomes 1.23. Jitter smaller than the rounding
                // step does not raise a notification.
                var amp = (float)Math.Round(value, 2);
                if (amp == _ampVswr) return;
                _ampVswr = amp;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Observable Property - Returns the current Frequency setting of the amplifier in MHz
        /// </summary>
        public float AmpFrequency
        {
            get => _ampFrequency;
            set
            {
                // Frequency is kept to four decimals, so 14.07412 becomes 14.0741. Math.Round on a
                // double uses round-half-to-even for exact midpoints.
                var amp = (float)Math.Round(value,4);
                if (amp == _ampFrequency) return;
                _ampFrequency = amp;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Observable Property - Amplifier module gain setting in dB
        /// </summary>
        public float AmpModuleGain
        {
            get => _ampModuleGain;
            set
            {
                // Gain keeps three decimals, so 12.3456 becomes 12.346.
                var amp = (float)Math.Round(value,3);
                if (amp == _ampModuleGain) return;
                _ampModuleGain = amp;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Observable Property - Amplifier Software version
        /// </summary>
        public string AmpSoftwareVersion
        {
            get => _ampSoftwareVersion;
            set
            {
                // String equality is ordinal, so any change in case or content triggers a
                // notification, including a change to or from null.
                if (value == _ampSoftwareVersion)
                    return;                
                _ampSoftwareVersion = value;
                RaisePropertyChanged();
            }
        }

        public float AmpHV
        {
            get => _ampHv;
            set
            {
                // The high-voltage reading and every temperature and current below are rounded to
                // 0.01 with the same compare-then-notify pattern.
                var amp = (float)Math.Round(value,2);
                if (amp == _ampHv) return;
                _ampHv = amp;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// PA Drain Current of the amplifier in Static Mode
        /// </summary>
        public float AmpMainCurrent
        {
            get => _ampMainCurrent;
            set
            {
                var amp = (float)Math.Round(value,2);
                if (amp == _ampMainCurrent) return;
                _ampMainCurrent = amp;
                RaisePropertyChanged();
            }
        }
        
        /// <summary>
        /// Temperature of the Power Supply in degrees Celcius
        /// </summary>
        public float AmpTemperaturePSU
        {
            get => _ampTemperaturePsu;
            set
            {
                var amp = (float)Math.Round(value,2);
                if (amp == _ampTemperaturePsu) return;
                _ampTemperaturePsu = amp;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Temperature of the PA0 transistor heat sink in degrees Celsius
        /// </summary>
        public float AmpTemperaturePA0
        {
            get => _ampTemperaturePa0;
            set
            {
                var amp = (float)Math.Round(value,2);
                if (amp == _ampTemperaturePa0) return;
                _ampTemperaturePa0 = amp;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Temperature of the PA1 transistor heat sink in degrees Celsius
        /// </summary>
        public float AmpTemperaturePA1
        {
            get => _ampTemperaturePa1;
            set
            {
                var amp = (float)Math.Round(value,2);
                if (amp == _ampTemperaturePa1) return;
                _ampTemperaturePa1 = amp;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Temperature of the amplifier combiner in degrees Celsius
        /// </summary>
        public float AmpTemperatureComb
        {
            get => _ampTemperatureComb;
            set
            {
                var amp = (float)Math.Round(value,2);
                if (amp == _ampTemperatureComb) return;
                _ampTemperatureComb = amp;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Temperature of the Driver A heat sink in degrees Celsius
        /// </summary>
        public float AmpTemperatureDrvA
        {
            get => _ampTemperatureDrvA;
            set
            {
                var amp = (float)Math.Round(value,2);
                if (amp == _ampTemperatureDrvA) return;
                _ampTemperatureDrvA = amp;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Temperature of the Driver B heat sink in degrees Celsius
        /// </summary>
        public float AmpTemperatureDrvB
        {
            get => _ampTemperatureDrvB;
            set
            {
                var amp = (float)Math.Round(value,2);
                if (amp == _ampTemperatureDrvB) return;
                _ampTemperatureDrvB = amp;
                RaisePropertyChanged();

            }
        }

        /// <summary>
        /// Temperature of the amplifier Highpass Filter in degrees Celsius.
        /// </summary>
        public float AmpTemperatureHPF
        {
            get => _ampTemperatureHpf;
            set
            {
                var amp = (float)Math.Round(value,2);
                if (amp == _ampTemperatureHpf) return;
                _ampTemperatureHpf = amp;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets/Sets whether the amplifier is transmitting
        /// </summary>
        public bool AmpXmitState
        {
            get =>  _ampXmitState;
            set
            {
                if (value == _ampXmitState)
                    return;

                _ampXmitState = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets/Sets the PA Mode of the amplifier
        /// </summary>
        public AmplifierMode AmpMode
        {
            get => _ampMode;
            set
            {
                if (value == _ampMode)
                    return;
                
                _ampMode = value;

                // The operate flag is derived by writing _ampIsOperate directly instead of going
                // through AmpIsOperate. A mode reported by the amplifier therefore never calls
                // UpdateAmplifierMode and never sends a mode command back. Any mode other than
                // OPERATE maps to false.
                var f = _ampMode == AmplifierMode.OPERATE ? true : false;
                if (_ampIsOperate != f)
                {
                    _ampIsOperate = f;
                    // AmpIsOperate is announced before AmpMode, and only when the flag actually
                    // flips. Moving between two non-OPERATE modes raises only AmpMode.
                    RaisePropertyChanged(nameof(AmpIsOperate));
                }
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Returns the amplifier mode as a boolean.
        /// true - Operate
        /// false - Standby
        /// </summary>
        public bool AmpIsOperate
        {
            get => _ampIsOperate;
            set
            {
                if (_ampIsOperate == value) return;
                _ampIsOperate = value;
                // Changing the flag from the view sends the mode to the amplifier. For example,
                // setting true while in STANDBY calls HaapiChangeMode(OPERATE) and sets _ampMode
                // to OPERATE, which raises AmpMode; AmpIsOperate's own notification follows. The
                // local flag changes even when no HAAPI object is held.
                UpdateAmplifierMode(_ampIsOperate);
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// OnHaapiFault, OnHaapiWarning and OnHaapiWarningCleared change these fields directly, so
        /// those changes raise no count notifications; only IsFaulted and IsWarning notify. Going
        /// through the properties, as ClearFaultsAndWarnings does, raises them.
        /// </summary>
        private uint _amplifierFaultCount, _amplifierWarningCount;

        public uint AmplifierFaultCount
        {
            get { return _amplifierFaultCount; }
            set
            {
                if (_amplifierFaultCount == value) return;
                _amplifierFaultCount = value;
                RaisePropertyChanged();
            }
        }

        public uint AmplifierWarningCount
        {
            get { return _amplifierWarningCount; }
            set
            {
                if (_amplifierWarningCount == value) return;
                _amplifierWarningCount = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Holds faults and warnings together, newest first, since entries are inserted at index 0.
        /// Warnings are told apart only by the "WARNING:" marker in the text. The field is never
        /// replaced, so bindings to the property keep the same instance.
        /// </summary>
        private SafeObservableCollection<string> _amplifierFaultsAndWarnings = new SafeObservableCollection<string>();

        public SafeObservableCollection<string> AmplifierFaultsAndWarnings
        {
            get { return _amplifierFaultsAndWarnings; }
        }

        #endregion // Amp Data Observables

        #region Faults & Warnings Observables
        private bool _isFaulted;
        public bool IsFaulted
        {
            get { return _isFaulted; }
            set
            {
                if (_isFaulted == value) return;
                _isFaulted = value;
                RaisePropertyChanged();
            }
        }

        private void UpdateIsFaulted()
        {
            // True exactly while at least one fault has been recorded since the last clear; faults
            // are removed only by a full clear.
            IsFaulted = AmplifierFaultCount != 0;
        }


        private bool _isWarning;
        public bool IsWarning
        {
            get { return _isWarning; }
            set
            {
                if (_isWarning == value) return;
                _isWarning = value;
                RaisePropertyChanged();
            }
        }

        private void UpdateIsWarning()
        {
            // Follows the warning counter, which OnHaapiWarningCleared decrements, so this can
            // return to false without a reset.
            IsWarning = AmplifierWarningCount != 0;
        }

        private void ClearFaultsAndWarnings()
        {

            // The counts are zeroed first so the two Update calls below read zero and drive both
            // flags to false. The collection property change is raised by hand because the
            // property has no setter.
            AmplifierFaultCount = 0;
            AmplifierWarningCount = 0;
            _amplifierFaultsAndWarnings.Clear();
            RaisePropertyChanged(nameof(AmplifierFaultsAndWarnings));

            //reset the faulted binding
            UpdateIsFaulted();
            UpdateIsWarning();

        }
        #endregion // Faults & Warnings Observables

        #region Commands

        
        private ICommand _amplifierResetCommand;
        public ICommand AmplifierResetCommand
        {
            // The command is created on first read and reused; its parameter is ignored. The
            // setter allows swapping in a different command.
            get { return _amplifierResetCommand ?? (_amplifierResetCommand = new RelayCommand<object>(param => this.SendAmplifierReset())); }
            set { _amplifierResetCommand = value; }
        }

        /// <summary>
        /// Does nothing without a HAAPI object. Otherwise the local fault and warning list is
        /// cleared right after the reset command is sent, without waiting for any reply from the
        /// amplifier.
        /// </summary>
        private void SendAmplifierReset()
        {
            if (_haapi == null) return;

            _haapi.SendHaapiCommand("amplifier reset");
            ClearFaultsAndWarnings();
        }
        #endregion Commands

        private void OnHaapiFault(string noun, string reason)
        {
            // Uses local time with milliseconds. A fault with noun X and reason Y is stored as
            // "[12:00:00.000]: X - Y".
            string logTime = DateTime.Now.ToString("HH:mm:ss.fff");
            string faultTime = "[" + logTime + "]: ";       
            string stringFault = faultTime + noun + " - " + reason;
            _amplifierFaultsAndWarnings.Insert(0,stringFault);
            _amplifierFaultCount++;
            UpdateIsFaulted();
        }

        private void OnHaapiWarning(string noun, string reason)
        {
            string logTime = DateTime.Now.ToString("HH:mm:ss.fff");
            // The "WARNING: " marker and the " - " separator after the noun are exactly what
            // OnHaapiWarningCleared searches for. Changing this format requires changing that
            // match as well.
            string warningTime = "[" + logTime + "]: WARNING: ";
            string stringWarning = warningTime + noun + " - " + reason;
            _amplifierFaultsAndWarnings.Insert(0, stringWarning);
            _amplifierWarningCount++;
            UpdateIsWarning();
        }

        /// <summary>
        /// Walking from the last index down means RemoveAt never shifts an entry that has not been
        /// visited yet. Every matching warning is removed, so duplicates for the same noun all go
        /// at once, with one decrement per removal. Fault entries lack the marker and are never
        /// removed here.
        /// </summary>
        private void OnHaapiWarningCleared(string noun)
        {
            // remove from the list
            for (int i = _amplifierFaultsAndWarnings.SafeCount - 1; i >= 0; i--)
            {
                var s = _amplifierFaultsAndWarnings.SafeGetItemAtIndex(i);
                // If it is a warning, have the correct noun, and not part of the logging time
                // Force the use of whitespace before and after the noun to have a greater accuracy
                if (s.Contains("WARNING:") && s.Contains(" " + noun + " -")) 
                {
                    _amplifierFaultsAndWarnings.RemoveAt(i);
                    _amplifierWarningCount--;
                }
            }
            UpdateIsWarning();
        }

        /// <summary>
        /// Each meter handler drops NaN samples, so the property keeps its last good value, and
        /// passes any other sample to the matching rounding setter.
        /// </summary>
        private void FwdPwr_DataReady(float data)
        {
            if (float.IsNaN(data)) return;
            // Arrives in dBm; the AmpFwdPwr setter converts it to watts.
            AmpFwdPwr = data;
        }

        private void Vswr_DataReady(float data)
        {
            if (float.IsNaN(data)) return;
            // The VSWR ratio is stored rounded to 0.01.
            AmpVswr = data;
        }

        private void PSUTemp_DataReady(float data)
        {
            if (float.IsNaN(data)) return;
            // All temperature handlers below follow this pattern, each feeding one temperature
            // property.
            AmpTemperaturePSU =  data;
        }

        private void PA0Temp_DataReady(float data)
        {
            if (float.IsNaN(data)) return;            
            AmpTemperaturePA0 = data;
        }

        private void PA1Temp_DataReady(float data)
        {
            if (float.IsNaN(data)) return;
            AmpTemperaturePA1 = data;
        }

        private void DRVATemp_DataReady(float data)
        {
            if (float.IsNaN(data)) return;
            AmpTemperatureDrvA = data;
        }

        private void DRVBTemp_DataReady(float data)
        {
            if (float.IsNaN(data)) return;            
            AmpTemperatureDrvB = data;
        }

        private void COMBTemp_DataReady(float data)
        {
            if (float.IsNaN(data)) return;            
            AmpTemperatureComb = data;
        }

        private void HPFTemp_DataReady(float data)
        {
            if (float.IsNaN(data)) return;            
            AmpTemperatureHPF = data;
        }

        private void AmpHV_DataReady(float data)
        {
            if (float.IsNaN(data)) return;            
            // Feeds the high-voltage reading through the same 0.01 rounding.
            AmpHV = data;
        }

        private void AmpCurrent_DataReady(float data)
        {
            if (float.IsNaN(data)) return;            
            // Feeds the PA drain current through the same 0.01 rounding.
            AmpMainCurrent = data;
        }

        /// <summary>
        /// Called only from the AmpIsOperate setter. true maps to OPERATE and false to STANDBY, and
        /// the mode is sent before local state is touched. _ampMode is written directly rather than
        /// through AmpMode, so the mode logic is not re-entered; _ampIsOperate already matches at
        /// this point.
        /// </summary>
        private void UpdateAmplifierMode(bool amp_mode)
        {
            if (_haapi == null) return;
            var mode = amp_mode ? AmplifierMode.OPERATE : AmplifierMode.STANDBY;         
            _haapi.HaapiChangeMode(mode);
            // If the change wasn't sent from this client, also update the Amplifier mode
            if (_ampMode != mode)
            {
                _ampMode = mode;
                RaisePropertyChanged(nameof(AmpMode));
            }
        }


    }
}
