/*
 * Presents one radio slice to the views. Most properties read and write the FlexLib Slice
 * directly. Slice_PropertyChanged re-raises each slice change under the same name, then raises the
 * names of values derived from it (DIGOffset, TuneStepStr, FilterWidth) and re-picks the carrier
 * and RTTY line brushes. The slice's LEVEL meter feeds MeterValue and a running dBm average. Split
 * state is kept together with a partner view model and the main view model's slice manager. The
 * constructor subscribes to the slice and the meter, and Close is where those handlers are
 * detached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// View model of one receiver slice: passes the slice's settings through to the radio's Slice and
    /// re-raises the slice's changes under the same names, plus the display state the views keep here.
    /// </summary>
    public class SliceViewModel : ObservableObject
    {
        #region Private Fields
        private readonly MainViewModel _mainViewModel;
        private readonly Slice _slice;
        private Meter _levelMeter;
        private SliceVisualState _visualState = SliceVisualState.OnScreenInfoLeft;
        private SliceViewModel _splitSlicePartner;
        private bool _isSplitSlicePartner;
        private bool _isSplitSlice;
        /// <summary>
        /// Both meter values start at -127 until the first reading arrives; the average is seeded
        /// there, so early averages climb from -127.
        /// </summary>
        private float _meterValue = -127f;
        private float _dbmAverage = -127f;
        private bool _isDbmVisible;
        private bool _isSMeterBlanked;
        private bool _ready;
        /// <summary>
        /// Stays -1 until SetPresetFilter applies a preset.
        /// </summary>
        private int _presetFilterIndex = -1;
        private Brush _carrierLineBrush, _carrierBrushActive, _carrierBrushInactive, _carrierBrushTransparent;
        private Brush _rttySpaceRXBrush, _rttySpaceRXBrushActive, _rttySpaceRXBrushInactive, _rttyMarkTXBrush, _rttySpaceTXBrush;
        private Visibility _rttyTXLinesVisibility = Visibility.Hidden;
        private string _favoriteMode0, _favoriteMode1, _favoriteMode2;

        // weight of a new level reading in the running dBm average
        private const float DBM_AVERAGE_WEIGHT = 0.1f;
        #endregion

        #region Ctor
        public SliceViewModel(MainViewModel mainViewModel, Slice slc)
        {
            _mainViewModel = mainViewModel;
            _slice = slc;
            // The ESC view model is built once, on the same slice.
            ESCViewModel = new ESCViewModel(slc);

            // These values are copied once; later changes on the main view model reach this slice
            // only through this class's setters.
            _isDbmVisible = mainViewModel.SliceManager.IsDbmVisible;
            _favoriteMode0 = mainViewModel.FavoriteMode0;
            _favoriteMode1 = mainViewModel.FavoriteMode1;
            _favoriteMode2 = mainViewModel.FavoriteMode2;

            _slice.PropertyChanged += Slice_PropertyChanged;
            // Without a LEVEL meter no readings arrive, and MeterValue and DbmAverage stay at
            // -127.
            _levelMeter = _slice.FindMeterByName("LEVEL");
            if (_levelMeter != null)
                _levelMeter.DataReady += LevelMeter_DataReady;

            // Ready is set last, after both subscriptions are in place.
            Ready = true;
        }
        #endregion

        #region Slice
        public Slice Slice => _slice;

        public ESCViewModel ESCViewModel { get; }

        private void Slice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The slice's own name is raised first, so a binding to the same name here refreshes;
            // the derived names follow.
            RaisePropertyChanged(e.PropertyName);

            switch (e.PropertyName)
            {
                case "Active":
                    UpdateCarrierLine();
                    UpdateRttyRXSpaceLine();
                    // Only a slice becoming active claims ActiveSlice. The assignment is queued on
                    // the application dispatcher and runs later, and it is skipped when there is
                    // no current application.
                    if (_slice.Active)
                        Application.Current?.Dispatcher.BeginInvoke(new Action(() => _mainViewModel.ActiveSlice = this));
                    break;
                case "DemodMode":
                    // DIGOffset picks the DIGL or DIGU offset by mode, and both RTTY line states
                    // depend on the mode.
                    RaisePropertyChanged("DIGOffset");
                    UpdateRttyRXSpaceLine();
                    UpdateRttyTXLines();
                    break;
                case "DIGLOffset":
                case "DIGUOffset":
                    RaisePropertyChanged("DIGOffset");
                    break;
                case "IsTransmitSlice":
                    // The transmit lines depend on both the mode and whether this is the transmit
                    // slice.
                    UpdateRttyTXLines();
                    break;
                case "TuneStep":
                    RaisePropertyChanged("TuneStepStr");
                    break;
                case "FilterLow":
                case "FilterHigh":
                    RaisePropertyChanged("FilterWidth");
                    break;
            }
        }

        private void LevelMeter_DataReady(Meter meter, float data)
        {
            MeterValue = data;
            // Exponential average giving each new reading a tenth of the weight: from -127, a
            // reading of -77 gives -127 + 0.1 × 50 = -122.
            DbmAverage = _dbmAverage + DBM_AVERAGE_WEIGHT * (data - _dbmAverage);
        }

        public string Letter => _slice.Letter;

        public List<string> ModeList => _slice.ModeList;

        /// <summary>
        /// The pass-through setters raise nothing themselves; views are notified only when
        /// Slice_PropertyChanged re-raises the slice's event.
        /// </summary>
        public bool Active
        {
            get => _slice.Active;
            set => _slice.Active = value;
        }

        public double Freq
        {
            get => _slice.Freq;
            set => _slice.Freq = value;
        }

        public string DemodMode
        {
            get => _slice.DemodMode;
            set => _slice.DemodMode = value;
        }

        public string ChainMode => _slice.ChainMode;

        public int FilterLow
        {
            get => _slice.FilterLow;
            set => _slice.FilterLow = value;
        }

        public int FilterHigh
        {
            get => _slice.FilterHigh;
            set => _slice.FilterHigh = value;
        }

        /// <summary>
        /// Derived from the two edges, for example low 100 and high 2800 give 2700; it is re-raised
        /// when either edge changes.
        /// </summary>
        public int FilterWidth => FilterHigh - FilterLow;

        public bool RITOn
        {
            get => _slice.RITOn;
            set => _slice.RITOn = value;
        }

        public int RITFreq
        {
            get => _slice.RITFreq;
            set => _slice.RITFreq = value;
        }

        public bool XITOn
        {
            get => _slice.XITOn;
            set => _slice.XITOn = value;
        }

        public int XITFreq
        {
            get => _slice.XITFreq;
            set => _slice.XITFreq = value;
        }

        public int RTTYMark
        {
            get => _slice.RTTYMark;
            set => _slice.RTTYMark = value;
        }

        public int RTTYShift
        {
            get => _slice.RTTYShift;
            set => _slice.RTTYShift = value;
        }

        public int DIGLOffset
        {
            get => _slice.DIGLOffset;
            set => _slice.DIGLOffset = value;
        }

        public int DIGUOffset
        {
            get => _slice.DIGUOffset;
            set => _slice.DIGUOffset = value;
        }

        /// <summary>
        /// The digital offset of the slice's current mode: DIGL's in DIGL, else DIGU's
        /// </summary>
        public int DIGOffset
        {
            // Any mode other than "DIGL", non-digital modes included, reads and writes the DIGU
            // offset.
            get => DemodMode == "DIGL" ? DIGLOffset : DIGUOffset;
            set
            {
                if (DemodMode == "DIGL")
                    DIGLOffset = value;
                else
                    DIGUOffset = value;
            }
        }

        public int AudioGain
        {
            get => _slice.AudioGain;
            set => _slice.AudioGain = value;
        }

        public int AudioPan
        {
            get => _slice.AudioPan;
            set => _slice.AudioPan = value;
        }

        public bool Mute
        {
            get => _slice.Mute;
            set => _slice.Mute = value;
        }

        public int AGCLevel
        {
            get => _slice.AGCLevel;
            set => _slice.AGCLevel = value;
        }

        public string AGCMode
        {
            get => _slice.AGCMode;
            set => _slice.AGCMode = value;
        }

        public bool APFOn
        {
            get => _slice.APFOn;
            set => _slice.APFOn = value;
        }

        public int APFLevel
        {
            get => _slice.APFLevel;
            set => _slice.APFLevel = value;
        }

        public bool SquelchOn
        {
            get => _slice.SquelchOn;
            set => _slice.SquelchOn = value;
        }

        public int SquelchLevel
        {
            get => _slice.SquelchLevel;
            set => _slice.SquelchLevel = value;
        }

        public bool NROn
        {
            get => _slice.NROn;
            set => _slice.NROn = value;
        }

        public bool NBOn
        {
            get => _slice.NBOn;
            set => _slice.NBOn = value;
        }

        public bool ANFOn
        {
            get => _slice.ANFOn;
            set => _slice.ANFOn = value;
        }

        public bool Lock
        {
            get => _slice.Lock;
            set => _slice.Lock = value;
        }

        public int TuneStep
        {
            get => _slice.TuneStep;
            set => _slice.TuneStep = value;
        }

        public int[] TuneStepList => _slice.TuneStepList;

        /// <summary>
        /// Steps of 1000 Hz or more are shown in kHz, using the current culture's number format:
        /// 2500 gives "2.5 kHz" and 500 gives "500 Hz".
        /// </summary>
        public string TuneStepStr => TuneStep >= 1000 ? (TuneStep / 1000.0).ToString() + " kHz" : TuneStep + " Hz";

        /// <summary>The tuning step after the current one in the slice's step list</summary>
        public int GetNextTuneStep()
        {
            int[] list = TuneStepList;
            if (list == null || list.Length == 0) return TuneStep;
            // A step missing from the list gives IndexOf -1, so the first entry is returned; the
            // last entry clamps to itself. With [10, 50, 100]: 50 gives 100, and 100 gives 100.
            return list[Math.Min(Array.IndexOf(list, TuneStep) + 1, list.Length - 1)];
        }

        /// <summary>The tuning step before the current one in the slice's step list</summary>
        public int GetPreviousTuneStep()
        {
            int[] list = TuneStepList;
            if (list == null || list.Length == 0) return TuneStep;
            // Clamped at the first entry; a step missing from the list also yields the first
            // entry, since -2 clamps to 0. With [10, 50, 100]: 50 gives 10.
            return list[Math.Max(Array.IndexOf(list, TuneStep) - 1, 0)];
        }

        public void UpdateFilter(int low, int high)
        {
            // Each edge is written to the slice separately, low first.
            FilterLow = low;
            FilterHigh = high;
        }

        public bool IsTransmitSlice
        {
            get => _slice.IsTransmitSlice;
            set => _slice.IsTransmitSlice = value;
        }

        public string RXAnt
        {
            get => _slice.RXAnt;
            set => _slice.RXAnt = value;
        }

        public string TXAnt
        {
            get => _slice.TXAnt;
            set => _slice.TXAnt = value;
        }

        public int DAXChannel
        {
            get => _slice.DAXChannel;
            set => _slice.DAXChannel = value;
        }

        public bool DiversityOn
        {
            get => _slice.DiversityOn;
            set => _slice.DiversityOn = value;
        }

        public bool DiversityChild => _slice.DiversityChild;

        public FMTXOffsetDirection RepeaterOffsetDirection
        {
            get => _slice.RepeaterOffsetDirection;
            set => _slice.RepeaterOffsetDirection = value;
        }

        public double FMRepeaterOffsetFreq
        {
            get => _slice.FMRepeaterOffsetFreq;
            set => _slice.FMRepeaterOffsetFreq = value;
        }

        public bool FMTX1750
        {
            get => _slice.FMTX1750;
            set => _slice.FMTX1750 = value;
        }

        /// <summary>
        /// Refreshes the diversity state shown for this slice (a diversity partner may have come or gone)
        /// </summary>
        public void UpdateDiversityState()
        {
            RaisePropertyChanged("DiversityOn");
            RaisePropertyChanged("DiversityChild");
        }

        /// <summary>
        /// Applies filter preset <paramref name="index"/> of the slice's mode group to the slice's filter
        /// </summary>
        public void SetPresetFilter(int index)
        {
            // Returns without change when there is no radio or mode, when the preset lookup throws
            // ArgumentException, or when it returns no filter.
            Radio radio = _mainViewModel.RadioViewModel?.Radio;
            if (radio == null || string.IsNullOrEmpty(DemodMode))
                return;

            Filter filter;
            try
            {
                filter = radio.GetFilterPreset(FilterPresetEnumHelpers.GetModeGroupFromSliceMode(DemodMode), (uint)index);
            }
            catch (ArgumentException)
            {
                return;
            }
            if (filter == null)
                return;

            FilterLow = filter.LowCut;
            FilterHigh = filter.HighCut;
            // The index is recorded only after both edges have been applied.
            PresetFilterIndex = index;
        }

        public int PresetFilterIndex
        {
            get => _presetFilterIndex;
            private set
            {
                if (_presetFilterIndex == value) return;
                _presetFilterIndex = value;
                RaisePropertyChanged("PresetFilterIndex");
            }
        }

        /// <summary>
        /// Closes the view model; with <paramref name="closeSlice"/> the slice itself is closed on the radio
        /// </summary>
        public void Close(bool closeSlice)
        {
            // Detaches both handlers, so the slice and the meter no longer update this instance.
            _slice.PropertyChanged -= Slice_PropertyChanged;
            if (_levelMeter != null)
                _levelMeter.DataReady -= LevelMeter_DataReady;

            // The partner's link is cleared only when it still points back here. Its flag is reset
            // through the private state setter, which notifies without calling the slice manager.
            // This instance's own partner reference is left as it is.
            if (_splitSlicePartner != null && _splitSlicePartner.SplitSlicePartner == this)
            {
                _splitSlicePartner.SplitSlicePartner = null;
                _splitSlicePartner.IsSplitSlicePartnerState = false;
            }

            // With false the slice stays open on the radio.
            if (closeSlice)
                _slice.Close();
        }
        #endregion

        #region Split
        public SliceViewModel SplitSlicePartner
        {
            get => _splitSlicePartner;
            set
            {
                if (_splitSlicePartner == value) return;
                _splitSlicePartner = value;
                RaisePropertyChanged("SplitSlicePartner");
            }
        }

        /// <summary>
        /// True on the slice whose split is on (its partner transmits); setting it opens or closes the split slice
        /// </summary>
        public bool IsSplitSlicePartner
        {
            get => _isSplitSlicePartner;
            set
            {
                // The state setter stores and announces the value, and only after that is the
                // slice manager asked to update the split for this slice.
                if (_isSplitSlicePartner == value) return;
                IsSplitSlicePartnerState = value;
                _mainViewModel.SliceManager.UpdateSplitSliceState(this);
            }
        }

        /// <summary>
        /// Write-only and without an equality check, so each call raises IsSplitSlicePartner.
        /// </summary>
        private bool IsSplitSlicePartnerState
        {
            set
            {
                _isSplitSlicePartner = value;
                RaisePropertyChanged("IsSplitSlicePartner");
            }
        }

        /// <summary>
        /// True on the slice that was opened as another slice's split
        /// </summary>
        public bool IsSplitSlice
        {
            get => _isSplitSlice;
            set
            {
                if (_isSplitSlice == value) return;
                _isSplitSlice = value;
                RaisePropertyChanged("IsSplitSlice");
                // IsSplitButtonEnabled is derived from this flag, so its change is raised too.
                RaisePropertyChanged("IsSplitButtonEnabled");
            }
        }

        public bool IsSplitButtonEnabled => !_isSplitSlice;
        #endregion

        #region Display State
        public bool Ready
        {
            get => _ready;
            // No equality check; every set notifies.
            private set
            {
                _ready = value;
                RaisePropertyChanged("Ready");
            }
        }

        public SliceVisualState VisualState
        {
            get => _visualState;
            set
            {
                if (_visualState == value) return;
                _visualState = value;
                RaisePropertyChanged("VisualState");
            }
        }

        /// <summary>
        /// Set while the slice is tuned along with its panadapter, so that the pan's center changes don't move the flag
        /// </summary>
        public bool IgnorePanCenterFreqChanges { get; set; }

        public float MeterValue
        {
            get => _meterValue;
            set
            {
                // An equal reading raises nothing.
                if (_meterValue == value) return;
                _meterValue = value;
                RaisePropertyChanged("MeterValue");
            }
        }

        public float DbmAverage
        {
            get => _dbmAverage;
            private set
            {
                if (_dbmAverage == value) return;
                _dbmAverage = value;
                RaisePropertyChanged("DbmAverage");
            }
        }

        public bool IsDbmVisible
        {
            get => _isDbmVisible;
            set
            {
                if (_isDbmVisible == value) return;
                _isDbmVisible = value;
                RaisePropertyChanged("IsDbmVisible");
            }
        }

        public bool IsSMeterBlanked
        {
            get => _isSMeterBlanked;
            set
            {
                if (_isSMeterBlanked == value) return;
                _isSMeterBlanked = value;
                RaisePropertyChanged("IsSMeterBlanked");
            }
        }

        public string FavoriteMode0
        {
            get => _favoriteMode0;
            set { _favoriteMode0 = value; RaisePropertyChanged("FavoriteMode0"); }
        }

        public string FavoriteMode1
        {
            get => _favoriteMode1;
            set { _favoriteMode1 = value; RaisePropertyChanged("FavoriteMode1"); }
        }

        public string FavoriteMode2
        {
            get => _favoriteMode2;
            set { _favoriteMode2 = value; RaisePropertyChanged("FavoriteMode2"); }
        }
        #endregion

        #region Brushes
        public Brush CarrierLineBrush
        {
            get => _carrierLineBrush;
            set { _carrierLineBrush = value; RaisePropertyChanged("CarrierLineBrush"); }
        }

        /// <summary>
        /// Setting any of these brushes doesn't re-pick CarrierLineBrush or RttySpaceRXBrush;
        /// UpdateCarrierLine and UpdateRttyRXSpaceLine do that.
        /// </summary>
        public Brush CarrierBrushActive
        {
            get => _carrierBrushActive;
            set { _carrierBrushActive = value; RaisePropertyChanged("CarrierBrushActive"); }
        }

        public Brush CarrierBrushInactive
        {
            get => _carrierBrushInactive;
            set { _carrierBrushInactive = value; RaisePropertyChanged("CarrierBrushInactive"); }
        }

        public Brush CarrierBrushTransparent
        {
            get => _carrierBrushTransparent;
            set { _carrierBrushTransparent = value; RaisePropertyChanged("CarrierBrushTransparent"); }
        }

        public Brush RttySpaceRXBrushActive
        {
            get => _rttySpaceRXBrushActive;
            set { _rttySpaceRXBrushActive = value; RaisePropertyChanged("RttySpaceRXBrushActive"); }
        }

        public Brush RttySpaceRXBrushInactive
        {
            get => _rttySpaceRXBrushInactive;
            set { _rttySpaceRXBrushInactive = value; RaisePropertyChanged("RttySpaceRXBrushInactive"); }
        }

        public Brush RttyMarkTXBrush
        {
            get => _rttyMarkTXBrush;
            set { _rttyMarkTXBrush = value; RaisePropertyChanged("RttyMarkTXBrush"); }
        }

        public Brush RttySpaceTXBrush
        {
            get => _rttySpaceTXBrush;
            set { _rttySpaceTXBrush = value; RaisePropertyChanged("RttySpaceTXBrush"); }
        }

        /// <summary>
        /// The brush of the RTTY space line: shown in RTTY only, in the active or inactive color
        /// </summary>
        public Brush RttySpaceRXBrush
        {
            get => _rttySpaceRXBrush;
            private set { _rttySpaceRXBrush = value; RaisePropertyChanged("RttySpaceRXBrush"); }
        }

        /// <summary>
        /// The RTTY transmit mark and space lines are shown on the transmit slice in RTTY
        /// </summary>
        public Visibility RttyTXLinesVisibility
        {
            get => _rttyTXLinesVisibility;
            private set { _rttyTXLinesVisibility = value; RaisePropertyChanged("RttyTXLinesVisibility"); }
        }

        /// <summary>
        /// Exact, case-sensitive match on "RTTY".
        /// </summary>
        private bool IsRtty => DemodMode == "RTTY";

        private void UpdateCarrierLine()
        {
            // Until both the active and the inactive brush are set, the carrier line brush is left
            // as it was.
            if (_carrierBrushActive != null && _carrierBrushInactive != null)
                CarrierLineBrush = Active ? _carrierBrushActive : _carrierBrushInactive;
        }

        public void UpdateRttyRXSpaceLine()
        {
            // Outside RTTY the line gets the transparent brush; in RTTY it takes the active or
            // inactive brush according to the slice's Active state.
            RttySpaceRXBrush = !IsRtty ? _carrierBrushTransparent : Active ? _rttySpaceRXBrushActive : _rttySpaceRXBrushInactive;
        }

        public void UpdateRttyTXLines()
        {
            // Visible only on the transmit slice in RTTY; otherwise Hidden, which keeps the lines'
            // layout space.
            RttyTXLinesVisibility = IsRtty && IsTransmitSlice ? Visibility.Visible : Visibility.Hidden;
        }
        #endregion
    }
}
