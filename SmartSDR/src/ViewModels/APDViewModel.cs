/*
 * Mirrors a FlexLib APD object for WPF binding: its state is copied in when the APD property is
 * set, kept current through the APD's PropertyChanged event, and user changes to Enabled or a
 * selected sampler port are written back to it. Setting APD to null detaches both event handlers,
 * disposes the pulse timer and drops the reference. The equalizer calibrating heartbeat drives
 * PulseCalibratingTrigger as a one-second pulse ended by a one-shot timer. The Show properties
 * combine Enabled with another flag, so each setter that changes one of their inputs also raises
 * them.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace SmartSDR.ViewModels
{
    public class APDViewModel : ObservableObject
    {
        /// <summary>
        /// Length of each calibrating pulse, used as the one-shot timer's due time.
        /// </summary>
        private const int PULSE_DURATION_MS = 1000;

        #region Private Fields

        /// <summary>
        /// Holds the single pending pulse reset; replaced on each new pulse and disposed when APD
        /// is set to null.
        /// </summary>
        private Timer _pulseResetTimer;

        private Flex.Smoothlake.FlexLib.APD _apd;
        private bool _controlsVisible;
        private bool _configurable;
        private bool _enabled;
        private bool _equalizerActive;

        private bool _pulseCalibratingTrigger;
        /// <summary>
        /// Not copied in the APD setter, so it stays true until the APD raises a change for it.
        /// </summary>
        private bool _equalizerCalibrating = true;
        private bool _available = true;

        private string _selectedSamplerPortANT1;
        private string _selectedSamplerPortANT2;
        private string _selectedSamplerPortXVTA;
        private string _selectedSamplerPortXVTB;
        private ICommand _apdResetCommand;

        #endregion Private Fields

        #region Constructors

        public APDViewModel(Radio r, APD apd)
        {
            // APD is assigned first so its setter copies state and subscribes before the port
            // lists are read; apd must not be null, since the list copies below dereference it.
            APD = apd;

            // Each list is a copy, replaced whole when the APD reports a change to it.
            AvailableSamplerPortListANT1 = new SafeObservableCollection<string>(APD.AvailableSamplerPortListANT1);
            AvailableSamplerPortListANT2 = new SafeObservableCollection<string>(APD.AvailableSamplerPortListANT2);
            AvailableSamplerPortListXVTA = new SafeObservableCollection<string>(APD.AvailableSamplerPortListXVTA);
            AvailableSamplerPortListXVTB = new SafeObservableCollection<string>(APD.AvailableSamplerPortListXVTB);
        }
        #endregion Constructors

        #region Public Properties

        public APD APD
        {
            get => _apd;

            set
            {
                if (value == null)
                {
                    // Detaching happens only if an APD is attached, under a lock on this instance.
                    APD apd = _apd;
                    if (apd != null)
                        lock (this)
                        {
                            apd.PropertyChanged -= APD_PropertyChanged;
                            apd.EqualizerCalibratingHeartbeat -= APD_EqualizerCalibratingHeartbeat;

                            // Disposing the timer keeps a pending reset from firing after the APD
                            // is detached.
                            _pulseResetTimer?.Dispose();
                            _pulseResetTimer = null;

                            _apd = null;
                        }

                    return;
                }

                lock (this)
                {
                    _apd = value;
                    APD apd = _apd;

                    // These go through the public setters, which also write the same value back to
                    // the APD; a null port is ignored and keeps the previous selection.
                    SelectedSamplerPortANT1 = apd.SelectedSamplerPortANT1;
                    SelectedSamplerPortANT2 = apd.SelectedSamplerPortANT2;
                    SelectedSamplerPortXVTA = apd.SelectedSamplerPortXVTA;
                    SelectedSamplerPortXVTB = apd.SelectedSamplerPortXVTB;

                    // Written to the field instead of Enabled, whose setter would write the value
                    // back to the APD.
                    _enabled = apd.Enabled;
                    RaisePropertyChanged("Enabled");
                    Configurable = apd.Configurable;
                    EqualizerActive = apd.EqualizerActive;
                    Available = apd.Available;
                    // Controls show when the APD can be configured or is already enabled.
                    ControlsVisible = Configurable || Enabled;

                    apd.PropertyChanged += APD_PropertyChanged;
                    apd.EqualizerCalibratingHeartbeat += APD_EqualizerCalibratingHeartbeat;
                }
            }
        }

        /// <summary>
        /// visibility of Controls and Status
        /// </summary>
        public bool ControlsVisible
        {
            get => _controlsVisible;

            set
            {
                if (_controlsVisible == value) return;
                _controlsVisible = value;
                RaisePropertyChanged("ControlsVisible");
            }
        }

        /// <summary>
        /// visibility of APD enabling control
        /// </summary>
        public bool Configurable
        {
            get => _configurable;

            set
            {
                if (_configurable == value) return;
                _configurable = value;
                RaisePropertyChanged("Configurable");
            }
        }

        public bool Enabled
        {
            get => _enabled;

            set
            {
                if (value == _enabled) return;
                _enabled = value;
                // Writes straight to the attached APD; there is no null check, so an APD must be
                // attached before Enabled is set.
                _apd.Enabled = _enabled;

                RaisePropertyChanged("Enabled");
                // The three Show properties read Enabled, so bindings to them are refreshed too.
                RaisePropertyChanged("ShowEqualizerActive");
                RaisePropertyChanged("ShowEqualizerCalibrating");
                RaisePropertyChanged("ShowAvailable");
            }
        }

        public bool EqualizerActive
        {
            get => _equalizerActive;

            set
            {
                if (_equalizerActive == value) return;
                _equalizerActive = value;

                RaisePropertyChanged("EqualizerActive");
                RaisePropertyChanged("ShowEqualizerActive");
            }
        }

        public bool ShowEqualizerActive => EqualizerActive && Enabled;

        public bool PulseCalibratingTrigger
        {
            get => _pulseCalibratingTrigger;

            // Set only by the heartbeat handler, the reset timer and the EqualizerCalibrating
            // setter.
            private set
            {
                if (_pulseCalibratingTrigger == value) return;
                _pulseCalibratingTrigger = value;

                RaisePropertyChanged("PulseCalibratingTrigger");
            }
        }

        public bool EqualizerCalibrating
        {
            get => _equalizerCalibrating;

            set
            {
                if (_equalizerCalibrating == value) return;
                _equalizerCalibrating = value;
                // Ending calibration ends any pulse in progress at once instead of waiting for the
                // timer.
                if (!_equalizerCalibrating)
                {
                    PulseCalibratingTrigger = false;
                }

                RaisePropertyChanged("EqualizerCalibrating");
                RaisePropertyChanged("ShowEqualizerCalibrating");
            }
        }

        public bool ShowEqualizerCalibrating => EqualizerCalibrating && Enabled;

        public bool Available
        {
            get => _available;

            set
            {
                if (_available == value) return;
                _available = value;

                RaisePropertyChanged("Available");
                RaisePropertyChanged("ShowAvailable");
            }
        }

        /// <summary>
        /// Shown only while the APD is disabled but available.
        /// </summary>
        public bool ShowAvailable => !Enabled && Available;

        public string SelectedSamplerPortANT1
        {
            get => _selectedSamplerPortANT1;

            set
            {
                // Null is ignored, so a selection cannot be cleared here; a changed value is sent
                // to the APD before the notification. The other three port setters work the same
                // way.
                if (value == null || _selectedSamplerPortANT1 == value) return;
                _selectedSamplerPortANT1 = value;
                _apd.SelectedSamplerPortANT1 = _selectedSamplerPortANT1;
                RaisePropertyChanged("SelectedSamplerPortANT1");
            }
        }

        public string SelectedSamplerPortANT2
        {
            get => _selectedSamplerPortANT2;

            set
            {
                if (value == null || _selectedSamplerPortANT2 == value) return;
                _selectedSamplerPortANT2 = value;
                _apd.SelectedSamplerPortANT2 = _selectedSamplerPortANT2;
                RaisePropertyChanged("SelectedSamplerPortANT2");
            }
        }

        public string SelectedSamplerPortXVTA
        {
            get => _selectedSamplerPortXVTA;

            set
            {
                if (value == null || _selectedSamplerPortXVTA == value) return;
                _selectedSamplerPortXVTA = value;
                _apd.SelectedSamplerPortXVTA = _selectedSamplerPortXVTA;
                RaisePropertyChanged("SelectedSamplerPortXVTA");
            }
        }

        public string SelectedSamplerPortXVTB
        {
            get => _selectedSamplerPortXVTB;

            set
            {
                if (value == null || _selectedSamplerPortXVTB == value) return;
                _selectedSamplerPortXVTB = value;
                _apd.SelectedSamplerPortXVTB = _selectedSamplerPortXVTB;
                RaisePropertyChanged("SelectedSamplerPortXVTB");
            }
        }

        public SafeObservableCollection<string> AvailableSamplerPortListANT1 { get; set; }
        public SafeObservableCollection<string> AvailableSamplerPortListANT2 { get; set; }
        public SafeObservableCollection<string> AvailableSamplerPortListXVTA { get; set; }
        public SafeObservableCollection<string> AvailableSamplerPortListXVTB { get; set; }

        public ICommand ApdResetCommand
        {
            // Created on first read; the parameter is ignored, and the command does nothing while
            // no APD is attached.
            get => _apdResetCommand ??= new RelayCommand<object>(param => _apd?.EqualizerReset());
            set => _apdResetCommand = value;
        }

        #endregion Public Properties

        #region Private Methods

        private void APD_EqualizerCalibratingHeartbeat()
        {
            // Heartbeats are ignored while disabled or while a pulse is showing, so a steady
            // stream of heartbeats starts a new pulse only after the previous one has been reset.
            if (!Enabled) return;
            if (PulseCalibratingTrigger) return;
            PulseCalibratingTrigger = true;
            StartPulseResetTimer();
        }

        private void StartPulseResetTimer()
        {
            // Disposing any earlier timer leaves at most one pending reset.
            _pulseResetTimer?.Dispose();

            // A System.Threading.Timer with an infinite period fires once, after
            // PULSE_DURATION_MS, on a thread-pool thread.
            _pulseResetTimer = new Timer(_ =>
            {
                PulseCalibratingTrigger = false;
            }, null, PULSE_DURATION_MS, Timeout.Infinite);
        }
        #endregion Private Methods

        #region Private Handlers

        private void APD_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Events from anything that is not an APD are ignored.
            var apd = sender as APD;
            if (apd == null)
                return;

            switch (e.PropertyName)
            {
                case "Enabled":
                    // Goes through the Enabled setter so the Show properties refresh; a changed
                    // value is also written back to the APD by that setter.
                    Enabled = apd.Enabled;
                    ControlsVisible = Configurable || Enabled;
                    break;

                case "Configurable":
                    Configurable = apd.Configurable;
                    ControlsVisible = Configurable || Enabled;
                    break;

                case "EqualizerActive":
                    EqualizerActive = apd.EqualizerActive;
                    break;

                case "EqualizerCalibrating":
                    EqualizerCalibrating = apd.EqualizerCalibrating;
                    break;

                case "Available":
                    Available = apd.Available;
                    break;

                case "SelectedSamplerPortANT1":
                    // Written to the field so the value is not sent back to the APD; the other
                    // three selected ports are handled the same way.
                    _selectedSamplerPortANT1 = apd.SelectedSamplerPortANT1;
                    RaisePropertyChanged("SelectedSamplerPortANT1");
                    break;

                case "AvailableSamplerPortListANT1":
                    // The list property raises nothing by itself, so a fresh copy is assigned and
                    // the change raised by name.
                    AvailableSamplerPortListANT1 = new SafeObservableCollection<string>(apd.AvailableSamplerPortListANT1);
                    RaisePropertyChanged("AvailableSamplerPortListANT1");
                    break;

                case "SelectedSamplerPortANT2":
                    _selectedSamplerPortANT2 = apd.SelectedSamplerPortANT2;
                    RaisePropertyChanged("SelectedSamplerPortANT2");
                    break;

                case "AvailableSamplerPortListANT2":
                    AvailableSamplerPortListANT2 = new SafeObservableCollection<string>(apd.AvailableSamplerPortListANT2);
                    RaisePropertyChanged("AvailableSamplerPortListANT2");
                    break;

                case "SelectedSamplerPortXVTA":
                    _selectedSamplerPortXVTA = apd.SelectedSamplerPortXVTA;
                    RaisePropertyChanged("SelectedSamplerPortXVTA");
                    break;

                case "AvailableSamplerPortListXVTA":
                    AvailableSamplerPortListXVTA = new SafeObservableCollection<string>(apd.AvailableSamplerPortListXVTA);
                    RaisePropertyChanged("AvailableSamplerPortListXVTA");
                    break;

                case "SelectedSamplerPortXVTB":
                    _selectedSamplerPortXVTB = apd.SelectedSamplerPortXVTB;
                    RaisePropertyChanged("SelectedSamplerPortXVTB");
                    break;

                case "AvailableSamplerPortListXVTB":
                    AvailableSamplerPortListXVTB = new SafeObservableCollection<string>(apd.AvailableSamplerPortListXVTB);
                    RaisePropertyChanged("AvailableSamplerPortListXVTB");
                    break;
            }
        }

        #endregion Private Handlers
    }
}
