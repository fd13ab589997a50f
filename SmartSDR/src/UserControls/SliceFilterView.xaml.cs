/*
 * Draws one slice's receive passband, carrier line, RIT marker, RTTY lines and transmit filter
 * band over a panadapter, and lets the user drag to tune the slice or to move either filter edge.
 * It listens to PropertyChanged on the slice, panafall and radio view models and queues each
 * relevant change on the dispatcher. Each change then runs UpdateFilterView, which lays out the
 * child rectangles inside the control, followed by UpdatePosition, which moves the control itself
 * across the pan. Mouse handlers pick a DragMode from the X of the left press, and MouseMove turns
 * pixel movement into Hz through PixelDeltaFrequency. A background thread waits on an
 * AutoResetEvent and, while a drag holds the slice in the outer tenth of the pan, keeps retuning
 * the slice and re-centring the pan every 50 ms. Close stops that thread, detaches every handler
 * and removes the control from its parent Grid.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using SmartSDR.ViewModels;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Threading;
using System.Globalization;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for SliceFilterView.xaml
    /// </summary>
    public partial class SliceFilterView : UserControl
    {
        #region Private Variables

        /// <summary>
        /// Panafall this slice is drawn on; it supplies the pixel/frequency conversions. Close sets
        /// it to null, so readers copy it into a local and check for null first.
        /// </summary>
        private PanafallViewModel _panViewModel;
        /// <summary>
        /// Slice shown by this control and used as its DataContext. Close sets it to null, so most
        /// methods copy it and return when it is null.
        /// </summary>
        private SliceViewModel _sliceViewModel;
        private MainViewModel _mainViewModel;
        /// <summary>
        /// Direction of edge tuning: true while the slice is pushed toward the left (low) edge,
        /// which makes TuneEdge step the frequency down. Set and cleared only by ShouldTuneEdge.
        /// </summary>
        private bool _tuneEdgeLow = false;
        /// <summary>
        /// True while a slice drag has reached the edge zone. The TuneEdge thread keeps stepping
        /// while it is true. Mouse up or leaving the zone clears it.
        /// </summary>
        private bool _tuneEdge = false;
        private RadioViewModel _radioViewModel;

        #endregion Private Variables


        #region Constructor and Destructor
        /// <summary>
        /// Resource brushes are handed to the slice view model before its RTTY lines are updated
        /// and its carrier brush is chosen. Input handlers and the edge-tuning thread are set up
        /// once here and released in Close.
        /// </summary>
        public SliceFilterView(MainViewModel mainViewModel, PanafallViewModel panViewModel, SliceViewModel sliceViewModel)
        {
            InitializeComponent();

            _mainViewModel = mainViewModel;

            // Assigning through the property, not the field, also subscribes to the radio's
            // PropertyChanged.
            RadioViewModel = mainViewModel.RadioViewModel;

            _panViewModel = panViewModel;

            panViewModel.PropertyChanged += PanViewModel_PropertyChanged;

            _sliceViewModel = sliceViewModel;
            sliceViewModel.CarrierBrushActive = (Brush)Resources["0FreqActive"];
            sliceViewModel.CarrierBrushInactive = (Brush)Resources["0FreqRed"];
            sliceViewModel.CarrierBrushTransparent = (Brush)Resources["0FreqTransparent"];
            sliceViewModel.RttySpaceRXBrushActive = (Brush)Resources["0RttyRXSpaceActive"];
            sliceViewModel.RttySpaceRXBrushInactive = (Brush)Resources["0RttyRXSpaceInactive"];
            sliceViewModel.RttyMarkTXBrush = (Brush)Resources["0RttyMarkTX"];
            sliceViewModel.RttySpaceTXBrush = (Brush)Resources["0RttySpaceTX"];
            sliceViewModel.UpdateRttyRXSpaceLine();
            sliceViewModel.UpdateRttyTXLines();
            // The starting carrier colour follows the slice's Active flag at construction time.
            if (sliceViewModel.Active)
            {
                sliceViewModel.CarrierLineBrush = sliceViewModel.CarrierBrushActive;
            }
            else
            {
                sliceViewModel.CarrierLineBrush = sliceViewModel.CarrierBrushInactive;
            }
            // XAML bindings on this control resolve against the slice view model.
            DataContext = sliceViewModel;
            sliceViewModel.PropertyChanged += SliceViewModel_PropertyChanged;

            MouseLeftButtonDown += SliceFilterView_MouseLeftButtonDown;
            MouseLeftButtonUp += SliceFilterView_MouseLeftButtonUp;
            // Right-click is hooked only on the passband rectangle, so the X used by the new-TNF
            // menu item comes from there.
            rectFilter.MouseRightButtonDown += SliceFilterView_MouseRightButtonDown;
            MouseMove += SliceFilterView_MouseMove;
            MouseLeave += SliceFilterView_MouseLeave;

            HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            // Background thread so it does not keep the process alive. It sleeps on _semTuneEdge
            // until MouseMove starts edge tuning or Close signals it.
            Thread t = new Thread(TuneEdge)
            {
                Name = "Slice Tune Edge Thread",
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };

            t.Start();

            // First layout waits for Loaded, when the child rectangles have their sizes. The
            // handler then unhooks itself.
            this.Loaded += new RoutedEventHandler(SliceFilterView_Loaded);
        }

        /// <summary>
        /// Swapping the radio view model moves the PropertyChanged subscription to the new
        /// instance. Setting null, as Close does, only unsubscribes.
        /// </summary>
        private RadioViewModel RadioViewModel
        {
            get { return _radioViewModel; }
            set
            {
                if (_radioViewModel != value)
                {
                    if (_radioViewModel != null) _radioViewModel.PropertyChanged -= RadioViewModel_PropertyChanged;
                    _radioViewModel = value;
                    if (value != null) value.PropertyChanged += RadioViewModel_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// The event may be raised off the UI thread, so the element updates are queued on the
        /// dispatcher. Only the three TX-filter properties matter here.
        /// </summary>
        private void RadioViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "TXFilterLow":
                case "TXFilterHigh":
                case "ShowTxFilter":
                        this.Dispatcher.BeginInvoke(delegate
                        {
                            RadioViewModelPropertyChanged(e.PropertyName);
                        });
                        break;
            }
        }

        /// <summary>
        /// Runs on the UI thread. Filter layout comes first because UpdatePosition reads the
        /// margins it sets.
        /// </summary>
        private void RadioViewModelPropertyChanged(String propertyName)
        {
            switch (propertyName)
            {
                case "TXFilterLow":
                case "TXFilterHigh":
                case "ShowTxFilter":
                    UpdateFilterView();
                    UpdatePosition();
                    break;
            }
        }

        /// <summary>
        /// First layout after the control is loaded. Later layouts come only from view model
        /// changes.
        /// </summary>
        private void SliceFilterView_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateFilterView();
            UpdatePosition();
            this.Loaded -= new RoutedEventHandler(SliceFilterView_Loaded);
        }

        /// <summary>
        /// Every left press makes this slice active, both on the slice and as the main view model's
        /// ActiveSlice.
        /// </summary>
        private void SetActive()
        {
            SliceViewModel svm = _sliceViewModel;
            if (svm == null) return;

            svm.Active = true;
            _mainViewModel.ActiveSlice = svm;
        }

        #endregion Constructor and Destructor


        #region Handle Pan Changes

        /// <summary>
        /// Events from any other panafall are ignored. The matching ones are queued on the
        /// dispatcher.
        /// </summary>
        void PanViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PanafallViewModel pvm = sender as PanafallViewModel;
            if (pvm == null) return;
            if (pvm != _panViewModel) return;
            switch (e.PropertyName)
            {
                case "Bandwidth":
                case "CenterFreq":
                case "PanWidth":
                    this.Dispatcher.BeginInvoke(delegate
                    {
                        PanViewModelPropertyChanged(e.PropertyName);
                    });
                    break;
            }
        }

        /// <summary>
        /// Layout is skipped while the slice's IgnorePanCenterFreqChanges is set;
        /// SliceView_UpdateFreq sets it around its centre-frequency change. Since this runs from a
        /// queued callback, it sees the flag as it is when the callback runs.
        /// </summary>
        private void PanViewModelPropertyChanged(String propertyName)
        {
            SliceViewModel svm = _sliceViewModel;
            if (svm == null) return;
            switch (propertyName)
            {
                case "Bandwidth":
                case "CenterFreq":
                case "PanWidth":
                    if (!svm.IgnorePanCenterFreqChanges)
                    {
                        UpdateFilterView();
                        UpdatePosition();
                    }
                    break;
            }
        }

        #endregion


        #region Handle Slice Changes

        /// <summary>
        /// Only the listed properties trigger a relayout, and only for this control's own slice.
        /// The work is queued on the dispatcher because the change may arrive off the UI thread.
        /// </summary>
        void SliceViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SliceViewModel svm = sender as SliceViewModel;
            if (svm == null) return;
            if (svm != _sliceViewModel) return;
            switch (e.PropertyName)
            {
                case "Ready":
                case "RITOn":
                case "XITOn":
                case "RTTYMark":
                case "RTTYShift":
                case "DIGOffset":
                case "FilterLow":
                case "FilterHigh":
                case "Freq":
                case "RITFreq":
                case "XITFreq":
                case "IsTransmitSlice":
                case "VisualState":
                    this.Dispatcher.BeginInvoke(delegate
                    {
                        SliceViewModelPropertyChanged(e.PropertyName);
                    });
                    break;
            }
        }

        /// <summary>
        /// Every handled property ends in UpdateFilterView then UpdatePosition. That order matters:
        /// UpdatePosition uses rect0Frequency and rectFilter margins, and it trims rectFilter,
        /// which UpdateFilterView rebuilds from the filter values.
        /// </summary>
        private void SliceViewModelPropertyChanged(String propertyName)
        {
            SliceViewModel svm = _sliceViewModel;
            switch (propertyName)
            {
                case "Ready":
                    // The control is made visible once the slice reports Ready. Both layout
                    // methods do nothing before then.
                    this.Visibility = System.Windows.Visibility.Visible;
                    UpdateFilterView();
                    UpdatePosition();
                    break;
                case "FilterLow":
                case "FilterHigh":
                    UpdateFilterView();
                    UpdatePosition();
                    break;
                case "Freq":
                    UpdateFilterView();
                    UpdatePosition();
                    break;
                case "VisualState":
                    // The state is copied before layout because UpdatePosition moves the control
                    // only in the OffScreenLeft and OnScreenInfoLeft states.
                    if (svm != null) this.VisualState = svm.VisualState;
                    UpdateFilterView();
                    UpdatePosition();
                    break;
                case "RITOn":
                case "XITOn":
                case "RTTYMark":
                case "RTTYShift":
                case "DIGOffset":
                case "RITFreq":
                case "XITFreq":
                case "IsTransmitSlice":
                    UpdateFilterView();
                    UpdatePosition();
                    break;
            }
        }

        /// <summary>
        /// Read by UpdatePosition to decide whether to move the control's margin.
        /// </summary>
        private SliceVisualState _visualState = SliceVisualState.OnScreenInfoLeft;
        /// <summary>
        /// Stores the slice state and switches the control to the matching named visual state, with
        /// animated transitions.
        /// </summary>
        public SliceVisualState VisualState
        {
            get { return _visualState; }
            set
            {
                _visualState = value;
                switch (_visualState)
                {
                    case SliceVisualState.OnScreenInfoLeft:
                        VisualStateManager.GoToState(this, "OnScreenInfoLeft", true);
                        break;

                    case SliceVisualState.OnScreenInfoRight:
                        VisualStateManager.GoToState(this, "OnScreenInfoLeft", true);
                        break;

                    case SliceVisualState.OffScreenLeft:
                        {
                            PanafallView pan = Pan;
                            // When no PanafallView ancestor is found, the new value is still
                            // stored but no visual state transition happens.
                            if (pan == null) return;

                            // The off-screen-left look depends on whether the pan's close-menu
                            // checkbox is checked.
                            if (pan.chkboxClosePanMenu.IsChecked == true)
                            {
                                VisualStateManager.GoToState(this, "OffScreenLeftMenuClosed", true);
                            }
                            else
                            {
                                VisualStateManager.GoToState(this, "OffScreenLeftMenuOpen", true);
                            }
                            break;
                        }

                    case SliceVisualState.OffScreenRight:
                        VisualStateManager.GoToState(this, "OffScreenRight", true);
                        break;
                }
            }
        }

        /// <summary>
        /// Times each left press to its release, for single-click tuning.
        /// </summary>
        private readonly Stopwatch _clickDetectStopWatch = new Stopwatch();

        #endregion Handle Slice Changes


        #region Mouse Event Handlers

        /// <summary>
        /// Chosen from the X of the left press by PositionXToDragMode. It decides what MouseMove
        /// does with later movement.
        /// </summary>
        private enum DragMode
        {
            None,
            TuneSlice,
            AdjustFilterHighCut,
            AdjustFilterLowCut,
            AdjustFilterMid,
        };
        private DragMode _dragMode = DragMode.None;
        /// <summary>
        /// Press point compared with the release point to recognise a single click.
        /// </summary>
        private Point _lastMouseLeftButtonDownPoint;
        /// <summary>
        /// Last X seen. Left-button events measure it against Parent, while a right-click measures
        /// it against Pan. NaN after release; the TuneEdge thread reads it on its own thread.
        /// </summary>
        private double _mouseX = double.NaN;
        /// <summary>
        /// Filter drags are computed from total movement since the press, measured from this X, not
        /// summed from small per-move steps.
        /// </summary>
        private double _filtXBasis = double.NaN;
        /// <summary>
        /// Filter cut in Hz at the press, set from FilterLow or FilterHigh depending on which edge
        /// was grabbed.
        /// </summary>
        private double _filtCutBasis = double.NaN;

        // For tuning the slice by dragging to the side of the panadpater
        private AutoResetEvent _semTuneEdge = new AutoResetEvent(false);
        /// <summary>
        /// X where the drag entered the edge zone. TuneEdge measures its rate from here, and
        /// ShouldTuneEdge projects the slice edges from it.
        /// </summary>
        private double _tuneEdgeStartBasisX = double.NaN;
        private double _tuneEdgeClickBasisX = double.NaN; // on mouse down, or an offset corresponding to mouse down
        /// <summary>
        /// Distance from the press point to the carrier line centre, in parent coordinates. Adding
        /// it to the mouse X keeps the carrier at the same offset from the cursor. Example: margin
        /// 200, carrier margin 40, width 3, press at 250 gives 241 − 250 = −9.
        /// </summary>
        private double _tuneEdgeSliceOffsetBasisX = double.NaN;

        /// <summary>
        /// A press released within this many milliseconds, on the same integer pixel, counts as a
        /// single click.
        /// </summary>
        private const int SINGLE_CLICK_TIME_MS = 500;

        /// <summary>
        /// Starts a drag and captures the mouse. When single-click tuning is off, a double click
        /// tunes the active slice straight to the pointer.
        /// </summary>
        private void SliceFilterView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _clickDetectStopWatch.Start();

            SetActive();

            Point position = e.GetPosition((IInputElement)Parent);
            _lastMouseLeftButtonDownPoint = position;
            _mouseX = position.X;

            SliceViewModel activeSlice = _mainViewModel.ActiveSlice;
            PanafallViewModel pvm = _panViewModel;

            if (!_mainViewModel.IsSingleClickTuneEnabled && e.ClickCount == 2 && activeSlice != null && pvm != null)
            {
                double apparent_location_freq_MHz = pvm.PixelToFreq(position.X);
                // In the digital modes the clicked point is taken as the audio tone, so the mode's
                // offset is removed to get the carrier. Example: DIGU with DIGUOffset 1500 and a
                // click at 14.0755 MHz gives 14.0755 − 0.0015 = 14.074 MHz, before snapping.
                double carrier_offset_Hz = 0;
                switch (activeSlice.DemodMode)
                {
                    case "DIGL":
                    case "FDVL":
                        carrier_offset_Hz = activeSlice.DIGLOffset;
                        break;
                    case "DIGU":
                    case "FDVU":
                        carrier_offset_Hz = -activeSlice.DIGUOffset;
                        break;
                    default:
                        carrier_offset_Hz = 0;
                        break;
                }

                double center_freq_MHz = apparent_location_freq_MHz + (carrier_offset_Hz * 1e-6);
                center_freq_MHz = GetSnapTuneFreqMHz(center_freq_MHz);

                activeSlice.Freq = center_freq_MHz;
            }

            // Outside every hit zone the mode stays None and the bases stay NaN, so MouseMove
            // ignores the drag.
            switch (PositionXToDragMode(position.X))
            {
                case DragMode.AdjustFilterLowCut:
                    {
                        _dragMode = DragMode.AdjustFilterLowCut;
                        _filtXBasis = position.X;
                        _filtCutBasis = _sliceViewModel.FilterLow;
                    }
                    break;

                case DragMode.AdjustFilterHighCut:
                    {
                        _dragMode = DragMode.AdjustFilterHighCut;
                        _filtXBasis = position.X;
                        _filtCutBasis = _sliceViewModel.FilterHigh;
                    }
                    break;

                case DragMode.TuneSlice:
                    {
                        _tuneEdgeClickBasisX = position.X;
                        // The carrier centre is the control margin plus the carrier line's margin
                        // plus half its width.
                        _tuneEdgeSliceOffsetBasisX = Margin.Left + rect0Frequency.Margin.Left +
                            (int)(rect0Frequency.Width / 2) - position.X;

                        _dragMode = DragMode.TuneSlice;
                    }
                    break;
            }

            // Capturing the mouse keeps move and release events coming even after the pointer
            // leaves the control.
            Mouse.Capture(this);
            e.Handled = true;
        }

        /// <summary>
        /// Click-tunes on a short click without movement, then clears all drag state. Clearing
        /// _tuneEdge also ends the TuneEdge stepping loop.
        /// </summary>
        private void SliceFilterView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            PanafallViewModel pvm = _panViewModel;

            _clickDetectStopWatch.Stop();
            TimeSpan timeWaited = _clickDetectStopWatch.Elapsed;
            // Reset so the next press is timed from zero.
            _clickDetectStopWatch.Reset();
            Point position = e.GetPosition((IInputElement)Parent);
            // Both points are cut to whole pixels, so a move within the same pixel still counts as
            // a click.
            if (_mainViewModel.IsSingleClickTuneEnabled &&
                ((int)position.X == (int)_lastMouseLeftButtonDownPoint.X) &&
                ((int)position.Y == (int)_lastMouseLeftButtonDownPoint.Y) &&
                (timeWaited < TimeSpan.FromMilliseconds(SINGLE_CLICK_TIME_MS)) &&
                (pvm != null))
            {

                double new_freq = pvm.PixelToFreq(position.X);
                pvm.ClickTuneRequest(new_freq);

            }

            // Releasing capture and clearing the bases returns the control to hover-only
            // behaviour.
            Mouse.Capture(null);
            _dragMode = DragMode.None;
            _mouseX = double.NaN;
            _filtXBasis = double.NaN;
            _filtCutBasis = double.NaN;
            _tuneEdge = false;
            _tuneEdgeSliceOffsetBasisX = double.NaN;
            _tuneEdgeClickBasisX = double.NaN;
            _tuneEdgeStartBasisX = double.NaN;

            e.Handled = true;
        }

        /// <summary>
        /// Tests run in order, in parent coordinates. The carrier line plus 4 px on each side wins
        /// first. Then come a 4 px band left of the passband (low cut) and right of it (high cut),
        /// then the gap rectangle (tune). Anything else is None.
        /// </summary>
        private DragMode PositionXToDragMode(double X)
        {
            if (X >= Margin.Left + rect0Frequency.Margin.Left - 4 &&
                X <= Margin.Left + rect0Frequency.Margin.Left + rect0Frequency.Width + 4)
            {
                return DragMode.TuneSlice;
            }
            if (X >= Margin.Left + rectFilter.Margin.Left - 4 &&
                X <= Margin.Left + rectFilter.Margin.Left)
            {
                return DragMode.AdjustFilterLowCut;
            }
            if (X >= Margin.Left + rectFilter.Margin.Left + rectFilter.Width &&
                X <= Margin.Left + rectFilter.Margin.Left + rectFilter.Width + 4)
            {
                return DragMode.AdjustFilterHighCut;
            }
            if (X >= Margin.Left + rectFilterGap.Margin.Left &&
                X <= Margin.Left + rectFilterGap.Margin.Left + rectFilterGap.Width)
            {
                return DragMode.TuneSlice;
            }
            return DragMode.None;
        }

        /// <summary>
        /// Records X for the new-TNF menu item. Capture stays on rectFilter so mouse events keep
        /// arriving.
        /// </summary>
        private void SliceFilterView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(Pan);
            _mouseX = position.X;

            // Keep getting MouseMove events
            Mouse.Capture(rectFilter);

            e.Handled = true;
        }

        /// <summary>
        /// Asks the radio for a tracking notch at the frequency under X, rounded to whole Hz.
        /// Example: 14.2000004 MHz becomes 14200000 Hz and then 14.2. The second Round removes the
        /// float residue left by multiplying by 1e-6.
        /// </summary>
        private void CreateNewTNFAtXPoint(double X)
        {
            PanafallViewModel pvm = _panViewModel;
            if (pvm == null) return;

            double random_freq_mhz = pvm.PixelToFreq(X);

            // round to nearest Hz
            random_freq_mhz = (long)Math.Round((random_freq_mhz * 1e6)) * 1e-6;
            random_freq_mhz = Math.Round(random_freq_mhz, 6);

            uint stream_id = 0;
            // Stream id 0 is sent when the panafall has no panadapter.
            if (pvm.Panadapter != null) stream_id = pvm.Panadapter.StreamID;

            _sliceViewModel?.Slice?.Radio?.RequestTNF(random_freq_mhz, stream_id);
        }

        /// <summary>
        /// Uses the X stored by the last right-click.
        /// </summary>
        private void newTNF_Here_Click(object sender, RoutedEventArgs e)
        {
            CreateNewTNFAtXPoint(_mouseX);
        }

        /// <summary>
        /// Always sets hover cursors; with the left button down it tunes or moves a filter edge
        /// according to the DragMode chosen at the press.
        /// </summary>
        private void SliceFilterView_MouseMove(object sender, MouseEventArgs e)
        {
            SliceViewModel svm = _sliceViewModel;
            PanafallViewModel pvm = _panViewModel;
            RadioViewModel rvm = _mainViewModel.RadioViewModel;
            // Returns at once after Close, because Close sets the view model fields to null.
            if (svm == null || pvm == null || rvm == null)
            {
                return;
            }

            Point position = e.GetPosition((IInputElement)Parent);
            double X = position.X;

            // Change cursor based on position only when dragMode is None.
            if (_dragMode == DragMode.None)
            {
                DragMode newDragMode = PositionXToDragMode(X);
                switch (newDragMode)
                {
                    case DragMode.TuneSlice:
                        Mouse.OverrideCursor = Cursors.Hand;
                        break;
                    case DragMode.AdjustFilterHighCut:
                    case DragMode.AdjustFilterLowCut:
                        Mouse.OverrideCursor = Cursors.SizeWE;
                        break;
                    default:
                        Mouse.OverrideCursor = null;
                        break;
                }
            }

            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            double deltaX = X - _mouseX;

            // A move with no horizontal change does nothing, and _mouseX keeps its old value.
            if (deltaX == 0)
            {
                return;
            }

            int filterMinHz = 0;
            int filterMaxHz = 0;
            int filterHz = 0;

            switch (_dragMode)
            {
                case DragMode.TuneSlice:
                    {
                        // Edge tuning starts only once per entry into the edge zone. The start X
                        // is stored before the flag is set and the thread is woken, because the
                        // thread reads it.
                        if (ShouldTuneEdge(X, deltaX))
                        {
                            if (!_tuneEdge)
                            {
                                _tuneEdgeStartBasisX = X;
                                _tuneEdge = true;
                                _semTuneEdge.Set();
                            }
                        }
                        else
                        {
                            if (_tuneEdge)
                            {
                                _tuneEdge = false;
                            
                                // Restore the slice offset basis
                                _tuneEdgeStartBasisX = double.NaN;
                            }
                            
                            // Direct tune: the frequency under the carrier position. RIT is
                            // subtracted because UpdatePosition draws the carrier at Freq plus
                            // RIT. Example: RIT +500 Hz and 14.2005 MHz under the carrier give
                            // Freq 14.2000 MHz.
                            double new_freq_mhz = pvm.PixelToFreq(X + _tuneEdgeSliceOffsetBasisX);
                            if (svm.RITOn) new_freq_mhz -= (double)(svm.RITFreq) * 1e-6;
                            new_freq_mhz = GetSnapTuneFreqMHz(new_freq_mhz);
                            // auto_pan is false here, so only the slice moves and the pan stays
                            // where it is.
                            SliceView_UpdateFreq(new_freq_mhz, false);
                        }

                        break;
                    }

                case DragMode.AdjustFilterLowCut:
                    {
                        // The low cut stays at least 10 Hz below the high cut; the modes below
                        // then set the lower bound. In RTTY the limits come from the mark and
                        // shift instead.
                        filterMaxHz = svm.FilterHigh - 10;
                        switch (svm.DemodMode)
                        {
                            case "LSB":
                            case "DIGL":
                            case "FDVL":
                                filterMinHz = -12000;
                                break;

                            case "RTTY":
                                filterMaxHz = -(svm.RTTYShift + 50);
                                filterMinHz = -12000 + svm.RTTYMark;
                                break;

                            case "CW":
                                // In CW the lower bound moves down by the CW pitch.
                                filterMinHz = -12000 - rvm.CWPitch;
                                break;

                            case "SAM":
                            case "DSB":
                            case "AME":
                            case "AM":
                            case "DFM":
                            case "DSTR":
                                filterMinHz = -12000;
                                filterMaxHz = -10;
                                break;

                            case "NFM":
                            case "FM":
                                // Unable to change filter low or high on these modes, regardless of settings
                                return;

                            default:
                                filterMinHz = 0;
                                break;
                        }

                        deltaX = X - _filtXBasis;
                        // PixelDeltaFrequency is MHz per pixel, so 1e6 turns it into Hz. Example:
                        // basis 100 Hz, 20 px right, 0.00005 MHz/px gives 100 + 20 × 50 = 1100 Hz
                        // before clamping.
                        filterHz = (int)(_filtCutBasis + (deltaX * pvm.PixelDeltaFrequency * 1e6));

                        // The upper limit is tested first, so it wins if the limits ever cross.
                        if (filterHz > filterMaxHz)
                        {
                            filterHz = filterMaxHz;
                        }
                        else if (filterHz < filterMinHz)
                        {
                            filterHz = filterMinHz;
                        }

                        svm.FilterLow = filterHz;
                        break;
                    }

                case DragMode.AdjustFilterHighCut:
                    {
                        // The high cut stays at least 10 Hz above the low cut. In LSB-type modes
                        // it can go no higher than 0. In AM-type modes it stays between 10 and
                        // 12000 Hz.
                        filterMinHz = svm.FilterLow + 10;
                        switch (svm.DemodMode)
                        {
                            case "LSB":
                            case "DIGL":
                            case "FDVL":
                                filterMaxHz = 0;
                                break;

                            case "RTTY":
                                filterMinHz = 50;
                                // In RTTY the high cut stays between 50 Hz and the mark.
                                filterMaxHz = svm.RTTYMark;
                                break;

                            case "CW":
                                filterMaxHz = 12000 - rvm.CWPitch;
                                break;

                            case "SAM":
                            case "DSB":
                            case "AME":
                            case "AM":
                            case "DFM":
                            case "DSTR":
                                filterMaxHz = 12000;
                                filterMinHz = 10;
                                break;

                            case "NFM":
                            case "FM":
                                // Unable to change filter low or high on these modes, regardless of settings
                                return;

                            default:
                                filterMaxHz = 12000;
                                break;
                        }

                        deltaX = X - _filtXBasis;
                        // Same computation as for the low cut: cut at the press plus total pixel
                        // movement converted to Hz.
                        filterHz = (int)(_filtCutBasis + (deltaX * pvm.PixelDeltaFrequency * 1e6));

                        if (filterHz > filterMaxHz)
                        {
                            filterHz = filterMaxHz;
                        }
                        else if (filterHz < filterMinHz)
                        {
                            filterHz = filterMinHz;
                        }

                        svm.FilterHigh = filterHz;
                        break;
                    }

                default:
                    break;
            }

            // Save point between MouseMove invokations

            _mouseX = X;
        }

        /// <summary>
        /// Adjusts the frequency to the nearest TuneStep
        /// </summary>
        /// <param name="new_freq_MHz">The input frequency</param>
        /// <returns>The frequency snapped to tuning step</returns>
        private double GetSnapTuneFreqMHz(double new_freq_MHz)
        {
            // Returns the input unchanged after Close. Example: 14.074123 MHz with a 100 Hz step
            // gives 14074123 + 50 = 14074173; integer division by 100 gives 140741, times 100
            // gives 14074100, so 14.0741 MHz.
            SliceViewModel svm = _sliceViewModel;
            if (svm == null) return new_freq_MHz;

            // Round tuned frequency to nearest step (up or down)

            long new_freq_Hz = (long)Math.Round(new_freq_MHz * 1e6);
            int tune_step = svm.TuneStep;
            // Integer division does the snapping; the final Round to 6 places cleans the float
            // error from multiplying by 1e-6.
            return Math.Round(((new_freq_Hz + tune_step / 2) / tune_step) * tune_step * 1e-6, 6);
        }

        /// <summary>
        /// Mouse.OverrideCursor applies to the whole application, so the hover cursor set in
        /// MouseMove is cleared here.
        /// </summary>
        private void SliceFilterView_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Maps the current culture's decimal separator to keys: '.' to the period and keypad
        /// decimal keys, ',' to the comma key. Any other separator throws.
        /// </summary>
        private bool IsDecimalSeparator(Key key)
        {
            char decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
            if (decimalSeparator == '.')
            {
                return key == System.Windows.Input.Key.OemPeriod || key == System.Windows.Input.Key.Decimal;
            }
            else if (decimalSeparator == ',')
            {
                return key == System.Windows.Input.Key.OemComma;
            }
            else
            {
                throw new Exception($"Strange Decimal Separateor found ({decimalSeparator})");
            }
        }

        /// <summary>
        /// Puts the same cursor on the carrier, gap and passband rectangles.
        /// </summary>
        private void SetCursor(Cursor cursor)
        {
            rect0Frequency.Cursor = cursor;
            rectFilterGap.Cursor = cursor;
            rectFilter.Cursor = cursor;
        }

        #endregion


        #region UpdateDisplay Methods

        /// <summary>
        /// Places the control so the carrier (plus RIT) sits at its frequency's X on the pan.
        /// Example: LowFreq 14.0, Bandwidth 0.2 MHz, PanWidth 1000, Freq 14.1 gives 500 px, minus
        /// the carrier's offset inside the control.
        /// </summary>
        public void UpdatePosition()
        {
            SliceViewModel svm = _sliceViewModel;
            PanafallViewModel pvm = _panViewModel;
            if (svm == null || pvm == null) return;

            if (!svm.Ready) return;

            double Freq = svm.Freq;
            // A frequency of zero is treated as not yet known, and the layout is left alone.
            if (Freq == 0) return;

            if (svm.RITOn) Freq += (double)(svm.RITFreq) * 1e-6;

            double left = ((int)((Freq - pvm.LowFreq) / pvm.Bandwidth * pvm.PanWidth));

            // The carrier's own offset inside the control is subtracted so the carrier centre, not
            // the control's left edge, lands on the frequency.
            left = (int)(left - (rect0Frequency.Margin.Left + (int)(rect0Frequency.Width / 2)));

            Thickness newMargin = this.Margin;

            // Other visual states leave the control's margin as it is.
            switch (_visualState)
            {
                case SliceVisualState.OffScreenLeft:
                case SliceVisualState.OnScreenInfoLeft:
                    if (newMargin.Left != left)
                    {
                        newMargin = new Thickness(left, 0, 0, 0);
                        this.Margin = newMargin;
                    }
                    break;
            }

            // When the passband would start left of the pan, it is pinned to pan X 0 and narrowed
            // by the overhang. Example: margin −30 with filter margin 10 moves the filter to 30
            // and narrows it by 20 px; it never goes below 0.
            if ((newMargin.Left + rectFilter.Margin.Left) < 0)
            {
                double rectFilterMarginLeftDelta = (newMargin.Left + rectFilter.Margin.Left);

                rectFilter.Margin = new Thickness(-newMargin.Left, 0, 0, 0);

                    if (rectFilter.Width + rectFilterMarginLeftDelta < 0) rectFilter.Width = 0;
                    else rectFilter.Width += rectFilterMarginLeftDelta;
            }

            // The RIT marker is drawn at the unshifted Freq, relative to the control. It is hidden
            // in RTTY, when RIT is off or zero, or when it falls left of the pan.
            if (svm.RITOn && svm.RITFreq != 0 && svm.DemodMode != "RTTY")
            {
                Freq = svm.Freq;
                left = (int)((Freq - pvm.LowFreq) / pvm.Bandwidth * pvm.PanWidth);
                left = left - newMargin.Left;

                if (left + newMargin.Left < 0)
                {
                    rect0RITXIT.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    if (rect0RITXIT.Margin.Left != left)
                    {
                        rect0RITXIT.Margin = new Thickness(left, 0, 0, 0);
                    }
                    rect0RITXIT.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                rect0RITXIT.Visibility = System.Windows.Visibility.Hidden;
            }

            // Display transmit filter only in transmit slice
            RadioViewModel radioVM = _mainViewModel.RadioViewModel;
            {
                // The transmit band is shown only on the transmit slice. Either the TX filter
                // option is on, the mode is not CW and the panadapter visuals feature is enabled,
                // or RIT or XIT is on with a nonzero offset.
                if (svm.IsTransmitSlice && 
                    ((radioVM?.ShowTxFilter == true && svm.DemodMode != "CW" 
                        && radioVM?.FeatureLicenseViewModel?.LicenseFeatPanadapterVisuals?.FeatureEnabled == true)
                    || 
                    ((svm.RITOn && svm.RITFreq != 0) || (svm.XITOn && svm.XITFreq != 0))))
                {
                    // Determine relative bounds of transmit edges in Hz
                    int t1 = 0;
                    // t1 and t2 are the lower and upper TX edges in Hz from the carrier. LSB-type
                    // modes mirror the filter: 100..2800 becomes −2800..−100. RTTY mirrors it and
                    // adds the mark. AM and FM modes use ±TXFilterHigh.
                    int t2 = 0;

                    if (radioVM != null)
                        switch (svm.DemodMode)
                        {
                            case "LSB":
                            case "DIGL":
                            case "FDVL":
                                t1 = -(radioVM.TXFilterHigh);
                                t2 = -(radioVM.TXFilterLow);
                                break;
                            case "RTTY":
                                t1 = -(radioVM.TXFilterHigh) + svm.RTTYMark;
                                t2 = -(radioVM.TXFilterLow) + svm.RTTYMark;
                                break;
                            case "SAM":
                            case "DSB":
                            case "DFM":
                            case "NFM":
                            case "DSTR":
                            case "AM":
                            case "FM":
                                t1 = -(radioVM.TXFilterHigh);
                                t2 = (radioVM.TXFilterHigh);
                                break;
                            case "CW":
                                // Set to some arbitrary width, since CW setting is +/- half BW.
                                t1 = -50;
                                t2 = 50;
                                break;
                            default:
                                t1 = radioVM.TXFilterLow;
                                t2 = radioVM.TXFilterHigh;
                                break;
                        }

                    // XIT shifts both edges by the same amount.
                    if (svm.XITOn)
                    {
                        t1 = t1 + svm.XITFreq;
                        t2 = t2 + svm.XITFreq;
                    }

                    // t1 is in Hz; 0.000001 converts it to MHz before the frequency is turned into
                    // a pixel.
                    Freq = svm.Freq + t1 * 0.000001;

                    left = (int)((Freq - pvm.LowFreq) / pvm.Bandwidth * pvm.PanWidth);
                    left = left - newMargin.Left;

                    // Adjust left and width if we are overlapping the edge
                    double width = (int)(((double)(t2 - t1) * .000001) / pvm.PixelDeltaFrequency);

                    // The band is clipped at the pan's left edge. Example: control margin 100 and
                    // left −150 give overlap 50, left −100, width reduced by 50. If nothing is
                    // left it is hidden and the method ends.
                    if (left + newMargin.Left < 0)
                    {
                        double overlap = -newMargin.Left - left;
                        left = -newMargin.Left;
                        width -= overlap;
                        if (width < 0)
                        {
                            rectTXFilter.Visibility = System.Windows.Visibility.Hidden;
                            return;
                        }
                    }

                    if (rectTXFilter.Margin.Left != left)
                    {
                        rectTXFilter.Margin = new Thickness(left, 0, 0, 0);
                    }

                    if (rectTXFilter.Width != width)
                    {
                        rectTXFilter.Width = width;
                    }
                    rectTXFilter.Visibility = System.Windows.Visibility.Visible;

                }
                else
                {
                    rectTXFilter.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Lays out the child rectangles in pixels from the control's left edge, using
        /// PixelDeltaFrequency as MHz per pixel. A diversity child collapses its filter. When
        /// FilterHigh ≤ FilterLow the previous layout is kept.
        /// </summary>
        public void UpdateFilterView()
        {
            SliceViewModel svm = _sliceViewModel;
            PanafallViewModel pvm = _panViewModel;
            if (svm == null || pvm == null) return;

            if (!svm.Ready) return;

            if (svm.DiversityChild)
            {
                rectFilter.Width = 0;
                rectFilterGap.Width = 0;
                rectFilter.Margin = new Thickness(0);
                return;
            }

            if (svm.FilterHigh <= svm.FilterLow) return;

            double newMargin;

            // When the passband starts below the carrier, the filter starts at X 4 and the carrier
            // line sits |FilterLow| pixels to its right. Example: −2800 Hz at 50 Hz/px is 56 px,
            // so with width 3 the margin is 4 + 56 − 1 = 59.
            if (svm.FilterLow < 0)
            {
                newMargin = 4;
                if (rectFilter.Margin.Left != newMargin)
                {
                    rectFilter.Margin = new Thickness(newMargin, 0, 0, 0);
                }
                if (rectFilterGap.Margin.Left != 0)
                {
                    rectFilterGap.Margin = new Thickness(0, 0, 0, 0);
                }

                newMargin = 4 + (int)((-(svm.FilterLow) * 0.000001 / pvm.PixelDeltaFrequency) - (int)(rect0Frequency.Width / 2));
                if (rect0Frequency.Margin.Left != newMargin)
                {
                    rect0Frequency.Margin = new Thickness(newMargin, 0, 0, 0);
                }

                // RTTY lines are placed like the carrier, from the filter's left edge. The space
                // line adds the shift; the TX lines also add RIT and subtract XIT when XIT is on.
                if (svm.DemodMode == "RTTY")
                {
                    // RTTY Space line
                    newMargin = 4 + (int)((-(svm.FilterLow + svm.RTTYShift) * 0.000001 / pvm.PixelDeltaFrequency) - (int)(rectRTTYSpaceFrequency.Width / 2));
                    rectRTTYSpaceFrequency.Margin = new Thickness(newMargin, 0, 0, 0);

                    // RTTY TX Mark line
                    int xitFreq = 0;
                    if (svm.XITOn)
                    {
                        xitFreq = svm.XITFreq;
                    }
                    newMargin = 4 + (int)((-(svm.FilterLow + svm.RITFreq - xitFreq) * 0.000001 / pvm.PixelDeltaFrequency) - (int)(rectRTTYMarkTXFrequency.Width / 2));
                    rectRTTYMarkTXFrequency.Margin = new Thickness(newMargin, 0, 0, 0);

                    // RTTY TX Space line
                    newMargin = 4 + (int)((-(svm.FilterLow + svm.RITFreq + svm.RTTYShift - xitFreq) * 0.000001 / pvm.PixelDeltaFrequency) - (int)(rectRTTYSpaceTXFrequency.Width / 2));
                    rectRTTYSpaceTXFrequency.Margin = new Thickness(newMargin, 0, 0, 0);
                }

                // The active-slice triangle is centred over the carrier line.
                newMargin = (int)(rect0Frequency.Margin.Left + (int)(rect0Frequency.Width / 2) - (int)(triangleActiveSlice.Width / 2));
                if (triangleActiveSlice.Margin.Left != newMargin)
                {
                    triangleActiveSlice.Margin = new Thickness(newMargin, 0, 0, 0);
                }
            }
            else
            {
                // When the passband starts at or above the carrier, the triangle sits at 0 with
                // the carrier centred under it, and the filter starts FilterLow pixels right of
                // the carrier centre.
                newMargin = 0;
                if (triangleActiveSlice.Margin.Left != newMargin)
                {
                    triangleActiveSlice.Margin = new Thickness(newMargin, 0, 0, 0);
                }

                newMargin = (int)(triangleActiveSlice.Width / 2) - (int)(rect0Frequency.Width / 2);
                if (rect0Frequency.Margin.Left != newMargin)
                {
                    rect0Frequency.Margin = new Thickness(newMargin, 0, 0, 0);
                }

                newMargin = (int)((svm.FilterLow * 0.000001 / pvm.PixelDeltaFrequency) + rect0Frequency.Margin.Left + (int)(rect0Frequency.Width / 2));
                if (rectFilter.Margin.Left != newMargin)
                {
                    rectFilter.Margin = new Thickness(newMargin, 0, 0, 0);
                }

                // The tuning gap starts 4 px left of the carrier line.
                newMargin = rect0Frequency.Margin.Left - 4;
                if (rectFilterGap.Margin.Left != newMargin)
                {
                    rectFilterGap.Margin = new Thickness(newMargin, 0, 0, 0);
                }
            }
            // Passband width in pixels. Example: 100..2800 Hz at 50 Hz/px gives 54 px. A negative
            // result is never applied.
            newMargin = (int)((svm.FilterHigh - svm.FilterLow) * 0.000001 / pvm.PixelDeltaFrequency);
            if (rectFilter.Width != newMargin && newMargin >= 0)
            {
                rectFilter.Width = newMargin;
            }

            // The gap is the area PositionXToDragMode treats as a tune grab. If the whole passband
            // is below the carrier it runs 8 px past the carrier line; otherwise it runs 8 px past
            // the passband's right end.
            if (svm.FilterHigh < 0)
            {
                newMargin = (int)(rect0Frequency.Margin.Left + rect0Frequency.Width + 8);
                if (rectFilterGap.Width != newMargin && newMargin >= 0)
                {
                    rectFilterGap.Width = newMargin;
                }
            }
            else
            {
                double gap = rectFilter.Margin.Left + rectFilter.Width - rectFilterGap.Margin.Left + 8;
                if (gap >= 0)
                {
                    rectFilterGap.Width = (int)gap;
                }
            }
        }

        #endregion UpdateDisplay Methods

        #region Properties


        /// <summary>
        /// Walks up the logical parents to the first PanafallView, or null when there is none.
        /// </summary>
        private PanafallView Pan
        {
            get
            {
                FrameworkElement parent = (FrameworkElement)this.Parent;
                while (parent != null)
                {
                    PanafallView parentPan = parent as PanafallView;
                    if (parentPan != null)
                    {
                        return parentPan;
                    }
                    parent = (FrameworkElement)parent.Parent;
                }
                return null;
            }
        }

        public SliceViewModel SliceViewModel => _sliceViewModel;
        #endregion Properties

        #region Object Destructor Methods

        private bool _closing = false;
        /// <summary>
        /// Runs only once, guarded by _closing. The fields are set to null so callbacks still
        /// queued on the dispatcher find nothing and return.
        /// </summary>
        public void Close()
        {
            if (_closing) return;
            _closing = true;

            // Wakes the TuneEdge thread. Because _closing is already true, its outer loop ends.
            _semTuneEdge.Set();

            // Removal from the parent Grid is queued on the dispatcher.
            this.Dispatcher.BeginInvoke(delegate
            {
                Grid parent = this.Parent as Grid;
                if (parent != null) parent.Children.Remove(this);
            });

            if (_sliceViewModel != null)
            {
                _sliceViewModel.PropertyChanged -= SliceViewModel_PropertyChanged;
                _sliceViewModel = null;
            }

            if (_panViewModel != null)
            {
                _panViewModel.PropertyChanged -= PanViewModel_PropertyChanged;
                _panViewModel = null;
            }

            RadioViewModel = null;

            this.MouseLeftButtonDown -= SliceFilterView_MouseLeftButtonDown;
            this.MouseLeftButtonUp -= SliceFilterView_MouseLeftButtonUp;
            this.MouseMove -= SliceFilterView_MouseMove;
            this.MouseLeave -= SliceFilterView_MouseLeave;
            rectFilter.MouseRightButtonDown -= SliceFilterView_MouseRightButtonDown;
        }

        #endregion Object Destructor Methods

        #region Tune Edge Methods

        /// <summary>
        /// Updates the Slice Viewmodel frequency on the UI thread to avoid deadlocks
        /// </summary>
        /// <param name="freq">The new frequency</param>
        /// <param name="auto_pan">Indicates if auto panning is to be used to compensate for an unchanged carrier
        /// position on the visible passband</param>
        private void SliceView_UpdateFreq(double freq, bool auto_pan)
        {
            // Locked slices ignore this. The view models are captured before queueing, so the
            // callback uses them even if Close clears the fields. It is called from both the UI
            // thread and the TuneEdge thread; all writes happen on the dispatcher.
            SliceViewModel svm = _sliceViewModel;
            PanafallViewModel pvm = _panViewModel;

            if (svm == null || pvm == null) return;
            if (svm.Lock) return;

            this.Dispatcher.BeginInvoke(() =>
            {
                // With auto_pan the pan centre moves by the same amount as the slice, so the
                // carrier keeps its screen X. Example: 14.1000 to 14.1001 MHz adds 0.0001 to
                // CenterFreq. svm.Freq is read when the callback runs.
                if (auto_pan)
                {
                    svm.IgnorePanCenterFreqChanges = true;
                    pvm.CenterFreq += freq - svm.Freq;
                }

                svm.Freq = freq;
                svm.IgnorePanCenterFreqChanges = false;
            });
        }

        /// <summary>
        /// Determines if the mouse is dragging towards the panadapter edge and should tune
        /// the slice based on the mouse position. Indicates that the delta Position on pan
        /// should be ignored if returning true.
        /// </summary>
        private bool ShouldTuneEdge(double X, double delta)
        {
            // Returns true when this move leaves the slice's leftmost or rightmost drawn edge in
            // the outer tenth of the pan, and sets _tuneEdgeLow to the side reached.
            var pvm = _panViewModel;

            if (pvm == null) return false;

            double pw = pvm.PanWidth;

            // Moving back toward the centre never starts edge tuning. In the left half the click
            // basis follows X but stays at or below 10% of the pan width; in the right half it
            // moves to X.
            if (X <= pw / 2 && X > _tuneEdgeClickBasisX)
            {
                _tuneEdgeClickBasisX = Math.Min(X, pw * 0.1);
                return false;
            }

            if (X > pw / 2 && X < _tuneEdgeClickBasisX)
            {
                _tuneEdgeClickBasisX = Math.Max(X, pw * 0.1);
                return false;
            }

            // Slice widget frequency edges. If the slice is overlapping the edge of the pan
            // then use the frequency start/end as a basis for tuning so there isn't a second
            // tune due to delta position of X
            double left_x = Margin.Left + Math.Min(rect0Frequency.Margin.Left, rectFilter.Margin.Left);
            
            if (_tuneEdge)
            {
                left_x += X - _tuneEdgeStartBasisX;
            }
            else
            {
                left_x += delta;
            }
            
            // Rightmost drawn edge, projected the same way.
            double right_x = Margin.Left + Math.Max(
                rect0Frequency.Margin.Left + rect0Frequency.Width,
                rectFilter.Margin.Left + rectFilter.Width);
            
            if (_tuneEdge)
            {
                right_x += X - _tuneEdgeStartBasisX;
            }
            else
            {
                right_x += delta;
            }

            // Example: with PanWidth 1000, a left edge at 80 is below 100, so tuning goes toward
            // the low edge. A right edge beyond 900 selects the high edge.
            if (left_x < pw * 0.1)
            {
                if (!_tuneEdgeLow)
                {
                    _tuneEdgeLow = true;
                }
                return true;
            }
            else if (right_x > pw * 0.9)
            {
                if (_tuneEdgeLow)
                {
                    _tuneEdgeLow = false;
                }
                return true;
            }

            return false;
        }

        private double _mouseXLast = 0;
        /// <summary>
        /// Thread that slowly tunes the frequency to the edge when the slice is being dragging towards
        /// the panadpater edge.
        /// </summary>
        private void TuneEdge()
        {
            // Runs until Close. Each pass waits for MouseMove to start edge tuning.
            while (!_closing)
            {
                _semTuneEdge.WaitOne();
                // Steps every 50 ms until mouse up or a move out of the zone clears the flag.
                while (_tuneEdge)
                {
                    SliceViewModel svm = _sliceViewModel;
                    PanafallViewModel pvm = _panViewModel;
                    if (svm != null && pvm != null)
                    {
                        // _mouseX is copied once per step; it becomes NaN after mouse up, and then
                        // no step is taken.
                        double mouse_X = _mouseX;

                        // All these constants come from a best guess at what feel's like
                        // a good magnitude of frequency change
                        double tune_edge_transition_width = pvm.PanWidth * 0.1;
                        double tune_min_Hz = pvm.PixelDeltaFrequency * 1;
                        double tune_max_Hz = pvm.PixelDeltaFrequency * 100;
                        if (!double.IsNaN(mouse_X))
                        {
                            double rate_percent = 0;
                            // rate_percent is how far, as a fraction of the transition width, the
                            // mouse has moved past the start X toward the edge. Example: width
                            // 100, start 90, mouse 40 on the low side gives (90 − 40) / 100 = 0.5.
                            if (_tuneEdgeLow)
                            {
                                double tune_edge_low_x = _tuneEdgeStartBasisX - tune_edge_transition_width;
                                rate_percent = 1 - ((mouse_X - tune_edge_low_x) / tune_edge_transition_width);
                            }
                            else
                            {
                                rate_percent = (mouse_X - _tuneEdgeStartBasisX) / tune_edge_transition_width;
                            }
                            if (rate_percent > 1) rate_percent = 1;
                            if (rate_percent < 0) rate_percent = 0;

                            // Mouse position (rate_percent) is divided by the width of the closeness
                            // to edge range on the panadpater. Tune rate is x^2 to make it feel better
                            double rate_Hz = tune_min_Hz + (Math.Pow(rate_percent, 2) * (tune_max_Hz - tune_min_Hz));

                            if (_tuneEdgeLow)
                            {
                                rate_Hz = -rate_Hz;
                            }
                            // auto_pan keeps the carrier at its screen position while the slice
                            // tunes. svm.Freq is read on this thread, and the write is queued on
                            // the dispatcher.
                            SliceView_UpdateFreq(svm.Freq + rate_Hz, true);
                        }
                    }
                    // The sleep sets the step rate at 20 per second.
                    Thread.Sleep(50);
                }
            }
        }

        #endregion Tune Edge Methods
    }
}
