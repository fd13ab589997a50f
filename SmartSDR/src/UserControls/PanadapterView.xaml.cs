/*
 * Hosts one panadapter and its waterfall. It takes a PanafallViewModel from its DataContext,
 * registers it with the MainViewModel, and turns mouse drags on the images and axis label grids
 * into changes of center frequency, bandwidth, dBm window and waterfall pause timecode. Property
 * changes from both view models are moved onto the UI dispatcher, where they rebuild gridlines,
 * axis labels, slice flag sides and indicator margins. A background thread, woken through an
 * AutoResetEvent, keeps scrolling a paused waterfall while a drag stays past the label grid's top
 * or bottom edge. Close stops that thread, saves the tile layout and unhooks the handlers Init
 * attached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading;
using SmartSDR.Utils.Wpf;
using System.Windows.Threading;

using Flex.Smoothlake.FlexLib;
using SmartSDR.ViewModels;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for PanadapterView.xaml
    /// </summary>
    public partial class PanadapterView : UserControl
    {
        #region Member Declarations ...............................................

        /// <summary>
        /// Supplied by the constructor. Init returns early when it is null, leaving the view with
        /// no view model and no handlers.
        /// </summary>
        private Radio _radio;
        /// <summary>
        /// Source of transverter names, the active slice, the focus helper and slice/TNF
        /// registration. Close sets it to null after deregistering, and the focus handlers check
        /// for that.
        /// </summary>
        private MainViewModel _mainViewModel;
        /// <summary>
        /// Cast from DataContext in Init and set to null by Close, which is why most handlers check
        /// it before use.
        /// </summary>
        private PanafallViewModel _panViewModel;
        public PanafallViewModel PanViewModel
        {
            get { return _panViewModel; }
        }

        /// <summary>
        /// Set by Close. The fall scroll thread tests it only at the top of its outer loop, so
        /// Close also has to signal the semaphore to wake the thread so it can see the change.
        /// </summary>
        private bool closing = false;

        #region Fall Scroll Elements

        /// <summary>
        /// Unsigned, but mouse moves cast it to int, add the pixel delta and store it back. It is
        /// reset to 0 on button release.
        /// </summary>
        private uint _fallPauseTimecodeBasis = 0;                           // base timecode for where we first clicked
        /// <summary>
        /// Starts unsignaled. Mouse moves set it while the pointer is in a scroll zone, and Close
        /// sets it once so the blocked thread wakes. Being auto-reset, each Set releases one
        /// WaitOne.
        /// </summary>
        private AutoResetEvent _semFallScroll = new AutoResetEvent(false);  // used for fall scrolling thread

        #endregion
     
        #region Drag State
        /// <summary>
        /// Static, so it counts Init calls that get past the null-radio check across every instance
        /// in the process.
        /// </summary>
        private static int pan_count = 0;
        /// <summary>
        /// The mouse-down handlers below set FreqPan, FreqZoom, StrengthRefMove and FallScroll.
        /// Each mouse-move handler acts only when its own mode is current, so one press drives one
        /// kind of drag.
        /// </summary>
        private enum DragMode { None, TuneSlice, FreqPan, FreqZoom, StrengthRefMove, StrengthRefZoom, FallScroll }
        private DragMode _dragMode = DragMode.None;     // what is being dragged
        /// <summary>
        /// NaN means no press is being tracked. Mouse-down handlers set it, and button-up handlers
        /// set it back to NaN.
        /// </summary>
        private double _mouseX = Double.NaN;            // X at time of last mouse move
        private double _mouseY = Double.NaN;            // Y at time of last mouse move
        /// <summary>
        /// These three are captured once at the press on gridHText. The zoom is then computed from
        /// total movement since the press rather than from each move's delta, so errors do not
        /// accumulate.
        /// </summary>
        private double _freqZoomXBasis = Double.NaN;        // initial XClick when zoom clicked
        private double _freqZoomBandwidthBasis = Double.NaN;// initial bandwidth when zoom was clicked
        private double _freqZoomCenterFreqBasis = Double.NaN;// initial centerfreq when zoom was clicked
        /// <summary>
        /// Relative to gridFallVText. It is updated on every move, and the scroll thread reads it
        /// to see how far the pointer is past an edge.
        /// </summary>
        private double _fallPauseYBasis = Double.NaN;        // initial YClick when zoom clicked
        /// <summary>
        /// Written on the UI thread and read in a loop by the scroll thread. While it stays true,
        /// the thread keeps stepping the pause timecode.
        /// </summary>
        private bool _fallScroll = false;               // true if we are actively fall scrolling
        /// <summary>
        /// Set as a side effect of ShouldScrollFall. The scroll thread uses it to pick the distance
        /// formula and the sign of each step.
        /// </summary>
        private bool _fallScrollUp = false;             // direction of fall scrolling
        #endregion

        /// <summary>
        /// Created once, 87 entries, by UpdateWaterfallLabels. Later calls see it is non-null and
        /// do nothing.
        /// </summary>
        private TextBlock[] _fallLabels;

        /// <summary>
        /// The noise blanker indicator uses this foreground while WNBUpdating is true and falls
        /// back to the white brush otherwise.
        /// </summary>
        private readonly SolidColorBrush NB_UPDATING_BLUE_BRUSH = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF007FB4");
        private readonly SolidColorBrush NB_INDICATOR_DEFAULT_BRUSH = new SolidColorBrush(Colors.White);

        /// <summary>
        /// Becomes true only after the marker grid inside the RF gain slider has been found and
        /// filled. Until then, Loaded and RFGainMarkers changes retry.
        /// </summary>
        private bool markers_done = false;

        /// <summary>
        /// Cache of slice flags added through AddSliceView. OptimizeSliceFlags replaces it with a
        /// visual-tree search when its count no longer matches gridSliceFlag's children.
        /// </summary>
        private List<SliceFlagView> _whole_slice_flag_list;
        #endregion Member Declarations

        #region Constructor(s) ....................................................

        /// <summary>
        /// Used when no Panadapter or Waterfall object exists yet. Both are passed to the view
        /// model's Init as null.
        /// </summary>
        public PanadapterView(MainViewModel mainViewModel, Radio radio)
        {
            // Must run before Init, which reads DataContext and touches named controls created by
            // the XAML.
            InitializeComponent();

            _radio = radio;
            _mainViewModel = mainViewModel;

            Init(null, null);
        }

        /// <summary>
        /// Used when the radio already has a panadapter and waterfall; they are passed through to
        /// the view model's Init.
        /// </summary>
        public PanadapterView(MainViewModel mainViewModel, Radio radio, Panadapter pan, Waterfall fall)
        {
            InitializeComponent();

            _radio = radio;
            _mainViewModel = mainViewModel;

            Init(pan, fall);
        }

        /// <summary>
        /// Wires the view to its radio and view models. With a null radio it stops right after
        /// creating the flag list, so no view model is bound, no handlers are attached and no
        /// scroll thread starts. Otherwise it adjusts band buttons for the model, initializes and
        /// registers the view model, subscribes to global, size, click and mouse events, copies the
        /// seventeen transverter names, starts the scroll thread, adds focus-hold handlers and lays
        /// out the indicators.
        /// </summary>
        private void Init(Panadapter pan, Waterfall fall)
        {
            // Created before the null-radio return so OptimizeSliceFlags and AddSliceView always
            // have a list to use.
            _whole_slice_flag_list = new List<SliceFlagView>();

            if (_radio == null) return;
            // Some model strings get one or two band checkboxes disabled and their captions
            // blanked. Model strings not listed keep every band button enabled.
            switch (_radio.Model)
            {
                case "FLEX-6700":
                    break;
                case "FLEX-6500":
                    chkBand2.IsEnabled = false;              // disable
                    chkBand2.Content = "";
                    break;
                case "FLEX-6300":
                    chkBand2.IsEnabled = false;              // disable
                    chkBand2.Content = "";

                    chkBand4.IsEnabled = false;              // disable
                    chkBand4.Content = "";
                    break;
            }

            // get the pan view model
            _panViewModel = (PanafallViewModel)this.DataContext;
            // initialize it
            _panViewModel.Init(_radio, pan, fall);
            // The handler moves work onto the dispatcher. Close removes this subscription before
            // telling the view model to close.
            _panViewModel.PropertyChanged += new PropertyChangedEventHandler(PanadapterViewModel_PropertyChanged);


            // Close passes this same object to RemovePanadapterViewModel.
            _mainViewModel.AddPanafallViewModel(_panViewModel);

            // Global events
            _mainViewModel.PropertyChanged += new PropertyChangedEventHandler(MainViewModel_PropertyChanged);

            // Size Events
            this.tilePanadapter.SizeChanged += new SizeChangedEventHandler(tilePanadapter_SizeChanged);
            // The panadapter tile pushes its rounded width and height into the view model. The
            // waterfall tile pushes its width and its height less a fixed strip.
            this.tileWaterfall.SizeChanged += new SizeChangedEventHandler(tileWaterfall_SizeChanged);

            // Click events
            this.btnZoomIn.Click += new RoutedEventHandler(btnZoomIn_Click);
            // The stretch buttons move only HighDbm, 10 dB per click, within the limits checked in
            // their handlers.
            this.btnZoomOut.Click += new RoutedEventHandler(btnZoomOut_Click);
            this.btnStretchUp.Click += new RoutedEventHandler(btnStretchUp_Click);
            this.btnStretchDown.Click += new RoutedEventHandler(btnStretchDown_Click);

            // Mouse Events
            this.PanadapterImage.MouseLeftButtonDown += new MouseButtonEventHandler(PanadapterImage_MouseLeftButtonDown);
            this.PanadapterImage.MouseLeftButtonUp += new MouseButtonEventHandler(PanadapterImage_MouseLeftButtonUp);
            this.PanadapterImage.MouseRightButtonDown += new MouseButtonEventHandler(PanadapterImage_MouseRightButtonDown);
            this.PanadapterImage.MouseMove += new MouseEventHandler(PanadapterImage_MouseMove);

            // The waterfall image shares the panadapter image's handlers, so dragging on either
            // one pans frequency the same way.
            this.WaterfallImage.MouseLeftButtonDown += new MouseButtonEventHandler(PanadapterImage_MouseLeftButtonDown);
            this.WaterfallImage.MouseLeftButtonUp += new MouseButtonEventHandler(PanadapterImage_MouseLeftButtonUp);
            this.WaterfallImage.MouseRightButtonDown += new MouseButtonEventHandler(PanadapterImage_MouseRightButtonDown);
            this.WaterfallImage.MouseMove += new MouseEventHandler(PanadapterImage_MouseMove);

            // The vertical (dBm) label grid shifts the dBm window. Its release reuses the image
            // handler, which clears every drag field except the waterfall ones.
            this.gridVText.MouseLeftButtonDown += new MouseButtonEventHandler(gridVText_MouseLeftButtonDown);
            this.gridVText.MouseLeftButtonUp += new MouseButtonEventHandler(PanadapterImage_MouseLeftButtonUp);
            this.gridVText.MouseMove += new MouseEventHandler(gridVText_MouseMove);

            // The horizontal (frequency) label grid zooms bandwidth around the frequency under the
            // press point.
            this.gridHText.MouseLeftButtonDown += new MouseButtonEventHandler(gridHText_MouseLeftButtonDown);
            this.gridHText.MouseLeftButtonUp += new MouseButtonEventHandler(PanadapterImage_MouseLeftButtonUp);
            this.gridHText.MouseMove += new MouseEventHandler(gridHText_MouseMove);

            // The waterfall label grid has its own release handler because it must also clear the
            // pause basis and stop the scroll thread's inner loop.
            this.gridFallVText.MouseLeftButtonDown += new MouseButtonEventHandler(gridFallVText_MouseLeftButtonDown);
            this.gridFallVText.MouseLeftButtonUp += new MouseButtonEventHandler(gridFallVText_MouseLeftButtonUp);
            this.gridFallVText.MouseMove += new MouseEventHandler(gridFallVText_MouseMove);

            // loaded event
            this.Loaded += new RoutedEventHandler(PanadapterView_Loaded);

            // Copies the current names once so they are correct from the start. Later changes
            // arrive through MainViewModel_PropertyChanged.
            _panViewModel.Xvtr1Name = _mainViewModel.Xvtr1Name;
            _panViewModel.Xvtr2Name = _mainViewModel.Xvtr2Name;
            _panViewModel.Xvtr3Name = _mainViewModel.Xvtr3Name;
            _panViewModel.Xvtr4Name = _mainViewModel.Xvtr4Name;
            _panViewModel.Xvtr5Name = _mainViewModel.Xvtr5Name;
            _panViewModel.Xvtr6Name = _mainViewModel.Xvtr6Name;
            _panViewModel.Xvtr7Name = _mainViewModel.Xvtr7Name;
            _panViewModel.Xvtr8Name = _mainViewModel.Xvtr8Name;
            _panViewModel.Xvtr9Name = _mainViewModel.Xvtr9Name;
            _panViewModel.Xvtr10Name = _mainViewModel.Xvtr10Name;
            _panViewModel.Xvtr11Name = _mainViewModel.Xvtr11Name;
            _panViewModel.Xvtr12Name = _mainViewModel.Xvtr12Name;
            _panViewModel.Xvtr13Name = _mainViewModel.Xvtr13Name;
            _panViewModel.Xvtr14Name = _mainViewModel.Xvtr14Name;
            _panViewModel.Xvtr15Name = _mainViewModel.Xvtr15Name;
            _panViewModel.Xvtr16Name = _mainViewModel.Xvtr16Name;
            _panViewModel.Xvtr17Name = _mainViewModel.Xvtr17Name;

            // Start up the fall scroll thread
            new Thread(FallScroll)
            {
                // A background thread, so it does not keep the process alive. It blocks on
                // _semFallScroll until a drag needs scrolling or Close signals.
                Name = "Waterfall Scroll Thread",
                IsBackground = true,
                Priority = ThreadPriority.Normal
            }.Start();

            // Set up focus hacks ...........................................
            foreach (var textBox in DependencyObjectExtension.FindChildObjects<TextBox>(this))
            {
                // Only text boxes and combo boxes present when Init runs are hooked. Each one
                // holds the main view model's FocusHelper while it has focus or its drop-down is
                // open, and releases it afterwards.
                textBox.GotFocus += TextBox_GotFocus;
                textBox.LostFocus += TextBox_LostFocus;
            }

            foreach (var comboBox in DependencyObjectExtension.FindChildObjects<ComboBox>(this))
            {
                comboBox.DropDownOpened += ComboBox_DropDownOpened;
                comboBox.DropDownClosed += ComboBox_DropDownClosed;
            }

            // Context menus hold the focus helper only when the clicked element has a menu of its
            // own. Closing always releases it.
            this.ContextMenuOpening += PanadapterView_ContextMenuOpening;
            this.ContextMenuClosing += PanadapterView_ContextMenuClosing;
            // End focus hacks ..............................................

            AlignPanadapterIndicators();

            // The post-increment makes this true for one instance only: the thirtieth view whose
            // Init reaches this line.
            if (pan_count++ == 29)
            {
                DateTime dt = DateTime.Now;
                if (dt.Month == 8)
                    if (DateTime.Now.Day == 25)
                    {
                        MessageBox.Show("68 61 70 70 79 20 62\n69 72 74 68 64 61 79\n20 74 6F 20 79 6F 75",
                            "Important Message", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
            }
        }

        /// <summary>
        /// Hold(true) and Hold(false) come in pairs per control: focus/unfocus, open/close.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_mainViewModel != null) _mainViewModel.FocusHelper.Hold(true);
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_mainViewModel != null) _mainViewModel.FocusHelper.Hold(false);
        }

        private void ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            if (_mainViewModel != null) _mainViewModel.FocusHelper.Hold(true);
        }

        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (_mainViewModel != null) _mainViewModel.FocusHelper.Hold(false);
        }

        private void PanadapterView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // OriginalSource can be an element that is not a FrameworkElement, or one with no
            // ContextMenu. In either case no hold is taken.
            FrameworkElement element = e.OriginalSource as FrameworkElement;

            if (element == null) return;
            if (element.ContextMenu == null) return;

            if (_mainViewModel != null) _mainViewModel.FocusHelper.Hold(true);
        }

        private void PanadapterView_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
            if (_mainViewModel != null) _mainViewModel.FocusHelper.Hold(false);
        }
        #endregion Constructor(s)

        #region Event Handlers ....................................................

        /// <summary>
        /// Property changes can be raised on any thread. On the UI thread the update runs inline;
        /// otherwise BeginInvoke queues it, so it runs after this handler has returned.
        /// </summary>
        private void MainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.Dispatcher.CheckAccess())
                MainViewModel_PropertyChanged(e.PropertyName);
            else
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MainViewModel_PropertyChanged(e.PropertyName);
                }));
        }

        /// <summary>
        /// Copies only the changed transverter name into this pan's view model. Other property
        /// names are ignored. Does nothing once Close has cleared _panViewModel.
        /// </summary>
        private void MainViewModel_PropertyChanged(string propertyName)
        {
            if (_panViewModel == null) return;

            switch (propertyName)
            {
                case "Xvtr1Name":
                    _panViewModel.Xvtr1Name = _mainViewModel.Xvtr1Name;
                    break;
                case "Xvtr2Name":
                    _panViewModel.Xvtr2Name = _mainViewModel.Xvtr2Name;
                    break;
                case "Xvtr3Name":
                    _panViewModel.Xvtr3Name = _mainViewModel.Xvtr3Name;
                    break;
                case "Xvtr4Name":
                    _panViewModel.Xvtr4Name = _mainViewModel.Xvtr4Name;
                    break;
                case "Xvtr5Name":
                    _panViewModel.Xvtr5Name = _mainViewModel.Xvtr5Name;
                    break;
                case "Xvtr6Name":
                    _panViewModel.Xvtr6Name = _mainViewModel.Xvtr6Name;
                    break;
                case "Xvtr7Name":
                    _panViewModel.Xvtr7Name = _mainViewModel.Xvtr7Name;
                    break;
                case "Xvtr8Name":
                    _panViewModel.Xvtr8Name = _mainViewModel.Xvtr8Name;
                    break;
                case "Xvtr9Name":
                    _panViewModel.Xvtr9Name = _mainViewModel.Xvtr9Name;
                    break;
                case "Xvtr10Name":
                    _panViewModel.Xvtr10Name = _mainViewModel.Xvtr10Name;
                    break;
                case "Xvtr11Name":
                    _panViewModel.Xvtr11Name = _mainViewModel.Xvtr11Name;
                    break;
                case "Xvtr12Name":
                    _panViewModel.Xvtr12Name = _mainViewModel.Xvtr12Name;
                    break;
                case "Xvtr13Name":
                    _panViewModel.Xvtr13Name = _mainViewModel.Xvtr13Name;
                    break;
                case "Xvtr14Name":
                    _panViewModel.Xvtr14Name = _mainViewModel.Xvtr14Name;
                    break;
                case "Xvtr15Name":
                    _panViewModel.Xvtr15Name = _mainViewModel.Xvtr15Name;
                    break;
                case "Xvtr16Name":
                    _panViewModel.Xvtr16Name = _mainViewModel.Xvtr16Name;
                    break;
                case "Xvtr17Name":
                    _panViewModel.Xvtr17Name = _mainViewModel.Xvtr17Name;
                    break;
            }
        }

        /// <summary>
        /// Raises the top of the dBm window by 10 dB, clamped to MaxDbm. Example: HighDbm -15 and
        /// MaxDbm -10 give -5 ≥ -10, so HighDbm becomes -10.
        /// </summary>
        private void btnStretchUp_Click(object sender, RoutedEventArgs e)
        {
            if (_panViewModel == null) return;

            if (_panViewModel.HighDbm + 10 >= _panViewModel.MaxDbm)
            {
                _panViewModel.HighDbm = _panViewModel.MaxDbm;
                return;
            }

            _panViewModel.HighDbm += 10;
        }

        /// <summary>
        /// Lowers the top by 10 dB but keeps it at least 10 dB above LowDbm. Example: LowDbm -130
        /// and HighDbm -115 give -125 ≤ -120, so HighDbm becomes -120 rather than -125.
        /// </summary>
        private void btnStretchDown_Click(object sender, RoutedEventArgs e)
        {
            if (_panViewModel == null) return;

            if (_panViewModel.HighDbm - 10 <= _panViewModel.LowDbm + 10)
            {
                _panViewModel.HighDbm = _panViewModel.LowDbm + 10;
                return;
            }

            _panViewModel.HighDbm -= 10;
        }

        /// <summary>
        /// Loaded can run more than once. Markers are built only until they succeed, while
        /// gridlines and labels are rebuilt every time before the saved tile layout for this stream
        /// is restored.
        /// </summary>
        private void PanadapterView_Loaded(object sender, RoutedEventArgs e)
        {
            if (!markers_done)
            {
                UpdateRFGainMarkers();
            }

            UpdateHText();      // for horizontal text
            UpdateVLines();     // for vertical lines
            UpdateVText();      // for vertical text
            UpdateHLines();     // for horizontal lines

            // Eight consecutive stream IDs each map to their own saved layout string. An empty
            // string means nothing was saved, and any other stream ID loads no layout. Close
            // writes the same eight settings.
            switch(_panViewModel.Panadapter.StreamID)
            {
                case 1073741824:
                    if (Properties.Settings.Default.PanSize0 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize0);
                    break;
                case 1073741825:
                    if (Properties.Settings.Default.PanSize1 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize1);
                    break;
                case 1073741826:
                    if (Properties.Settings.Default.PanSize2 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize2);
                    break;
                case 1073741827:
                    if (Properties.Settings.Default.PanSize3 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize3);
                    break;
                case 1073741828:
                    if (Properties.Settings.Default.PanSize4 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize4);
                    break;
                case 1073741829:
                    if (Properties.Settings.Default.PanSize5 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize5);
                    break;
                case 1073741830:
                    if (Properties.Settings.Default.PanSize6 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize6);
                    break;
                case 1073741831:
                    if (Properties.Settings.Default.PanSize7 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize7);
                    break;
            }
        }
        
        /// <summary>
        /// Uses the X recorded by the last left or right press, so a context-menu command acts
        /// where the right button was pressed.
        /// </summary>
        private void newSlice_Here_Click(object sender, RoutedEventArgs e)
        {
            CreateNewSliceAtXPoint(_mouseX);
        }

        /// <summary>
        /// Same X as for new slices. The TNF frequency is rounded to whole Hz but not snapped to a
        /// tune step.
        /// </summary>
        private void newTNF_Here_Click(object sender, RoutedEventArgs e)
        {
           CreateNewTNFAtXPoint(_mouseX);
        }

        /// <summary>
        /// Same marshalling as the main view model handler: runs inline on the UI thread, otherwise
        /// queued with BeginInvoke.
        /// </summary>
        private void PanadapterViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.Dispatcher.CheckAccess())
                PanadapterViewModel_PropertyChanged(e.PropertyName);
            else
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    PanadapterViewModel_PropertyChanged(e.PropertyName);
                }));
        }

        /// <summary>
        /// Maps view-model property names to the redraw they need. Frequency changes touch only the
        /// frequency axis and slice flags, dBm changes only the dBm axis, and size changes touch
        /// both. Unlisted names are ignored.
        /// </summary>
        private void PanadapterViewModel_PropertyChanged(string propertyName)
        {
            switch (propertyName)
            {
                case "Panadapter":
                    break;
                case "CenterFreq":
                    UpdateHText();
                    UpdateVLines();
                    OptimizeSliceFlags();
                    break;
                case "Bandwidth":
                    UpdateHText();
                    UpdateVLines();
                    OptimizeSliceFlags();
                    break;
                case "LowDbm":
                case "HighDbm":
                    UpdateVText();
                    UpdateHLines();
                    break;
                // Returns when Close has already cleared the view model, because this update may
                // arrive through the dispatcher queue after Close.
                case "WNBUpdating":
                    if (_panViewModel == null) break;
                    if (_panViewModel.WNBUpdating)
                        chkboxNBIndicator.Foreground = NB_UPDATING_BLUE_BRUSH;
                    else
                        chkboxNBIndicator.Foreground = NB_INDICATOR_DEFAULT_BRUSH;
                    break;
                case "PanHeight":
                case "PanWidth":
                    UpdateHText();
                    UpdateVLines();
                    UpdateVText();
                    UpdateHLines();
                    OptimizeSliceFlags();
                    break;
                case "RFGainMarkers":
                    UpdateRFGainMarkers();
                    break;
                case "CheckFlags":
                    OptimizeSliceFlags();
                    break;
                // Any change in which indicators are visible recomputes all their right margins so
                // the visible ones sit next to each other.
                case "NBIndicatorVisibility":
                case "PreampVisibility":
                case "XvtrVisibility":
                case "WideVisibility":
                    AlignPanadapterIndicators();
                    break;
            }
        }
        #endregion Event Handlers

        #region Gridline Update Functions .....................................

        /// <summary>
        /// Updates the gridlines and text
        /// </summary>
        public void UpdateGridLinesText()
        {
            // Same sequence as in Loaded: frequency labels and lines first, then dBm labels and
            // lines.
            UpdateHText();      // for horizontal text
            UpdateVLines();     // for vertical lines
            UpdateVText();      // for vertical text
            UpdateHLines();     // for horizontal lines
        }
        #endregion Gridline Update Functions

        #region Gridline Mouse Handlers ...........................................

        /// <summary>
        /// Starts a waterfall scroll drag. A live waterfall is frozen at its newest timecode so the
        /// drag begins at the current line, while an already paused one continues from its pause
        /// timecode. FallIsLive is cleared only after the basis is captured.
        /// </summary>
        private void gridFallVText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(this);
            _mouseY = p.Y;
            _fallPauseYBasis = e.GetPosition(this.gridFallVText).Y;

            if (_panViewModel.FallIsLive)
            {
                _fallPauseTimecodeBasis = _panViewModel.NewestFallTimecode;
                _panViewModel.FallPauseTimecode = _panViewModel.NewestFallTimecode;
            }
            else
                _fallPauseTimecodeBasis = _panViewModel.FallPauseTimecode;

            _dragMode = DragMode.FallScroll;
            _panViewModel.FallIsLive = false;
            // Capturing keeps move events arriving when the pointer leaves the grid. That is what
            // lets ShouldScrollFall see Y above the top or below the bottom.
            Mouse.Capture(this.gridFallVText);
            e.Handled = true;
        }

        /// <summary>
        /// Ends the drag and sets _fallScroll false, which ends the scroll thread's inner loop at
        /// its next check. The waterfall stays paused until btnLive sets FallIsLive again.
        /// </summary>
        private void gridFallVText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Mouse.Capture(null);
            _mouseY = Double.NaN;
            _dragMode = DragMode.None;
            _fallPauseTimecodeBasis = 0;
            _fallScroll = false;
            e.Handled = true;
        }

        /// <summary>
        /// Inside the grid, each pixel of vertical movement changes the pause timecode by one, and
        /// moving down raises it. Example: basis 1000, pointer moves 3 px down, timecode becomes
        /// 1003, then it is clamped to NewestFallTimecode. In a scroll zone the move only wakes the
        /// thread.
        /// </summary>
        private void gridFallVText_MouseMove(object sender, MouseEventArgs e)
        {
            if (_mouseY == Double.NaN) return;							// ignore it if we're not tracking the mouse
            if (e.LeftButton != MouseButtonState.Pressed) return;		// ignore it if button not down
            if (_dragMode != DragMode.FallScroll) return;               // ignore if not dragging panadapter

            double newMouseY = e.GetPosition(this.gridFallVText).Y;	    // get position, relative to gridVText
            double stepChange = (newMouseY - _fallPauseYBasis);			// calculate point difference
            _fallPauseYBasis = newMouseY;								// update mouse position
            // Decides from the position alone, and sets the scroll direction as a side effect.
            _fallScroll = ShouldScrollFall(newMouseY);                  // start scroll thread if needed

            if (_fallScroll) _semFallScroll.Set();                      // wake up thread

            if (!_fallScroll)
            {
                if (stepChange == 0) return;

                int delta, pauseTimecode;
                delta = (int)stepChange;
                pauseTimecode = (int)_fallPauseTimecodeBasis + delta;
                // The basis keeps the unclamped sum, while the view model receives the value
                // clamped to the newest timecode.
                _fallPauseTimecodeBasis = (uint)pauseTimecode;

                if (pauseTimecode > _panViewModel.NewestFallTimecode)
                    pauseTimecode = (int)_panViewModel.NewestFallTimecode;

                _panViewModel.FallPauseTimecode = (uint)pauseTimecode;
            }
        }

        private bool ShouldScrollFall(double Y)
        {
            double top = 0;
            double bottom = gridFallVText.ActualHeight - 20;

            if(Y < top)
            {
                _fallScrollUp = true;
                return true;
            }

            if(Y > bottom)
            {
                _fallScrollUp = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Body of the background thread. It waits for a signal, then every 50 ms while _fallScroll
        /// is true it moves FallPauseTimecode by a step that grows with the square of the pointer's
        /// distance past the edge, from 1 to 75 lines. It reads pointer Y and direction written by
        /// the UI thread.
        /// </summary>
        private void FallScroll()
        {
            double NON_LINEAR_ACTUAL_REMAINING = 0;

            while (!closing)
            {
                _semFallScroll.WaitOne();

                while (_fallScroll)
                {
                    double yBasis = _fallPauseYBasis;

                    // With count 50, a pointer 50 px past the edge reaches the maximum. Example
                    // going down with ActualHeight 300 and yBasis 325: distance 0.5, squared 0.25,
                    // step 1 + 0.25 × 74 = 19.5.
                    double min = 1.0;					// minimum step size
                    double max = 75.0;		            // maximum step size
                    int count = 50;                     // reach max at ~x pixels past the bottom
                    double distance, percent, step;

                    if (yBasis != Double.NaN)
                    {
                        distance = 0;

                        // Going up, distance is measured from Y 0. Going down, it is measured from
                        // ActualHeight, not from the 20 px-higher line where scrolling starts.
                        if (_fallScrollUp)
                            distance = (-1 * yBasis) / count;
                        else
                            distance = (yBasis - gridFallVText.ActualHeight) / count;

                        // normalize our distance
                        if (distance > 1) distance = 1;
                        // Clamping to 0..1 covers the band between ActualHeight-20 and
                        // ActualHeight, where scrolling has begun but the raw distance is
                        // negative. That band gets the minimum step of 1, and anything 50 px or
                        // more past the edge gets 75.
                        if (distance < 0) distance = 0;

                        // calculate how many lines to scroll
                        percent = Math.Pow(distance, 2);       // non-linear (squared) ... use power to go exponental
                        // Linear scaling of the squared fraction between min and max, so distance
                        // 0 gives 1 and distance 1 gives 75.
                        step = min + (percent * (max - min));  // scale it

                        if (step < 1)   // Lower than 1. by the looks of it, so
                        {               // keep track and when it adds to 1, we'll add it
                            NON_LINEAR_ACTUAL_REMAINING += step;
                            step = NON_LINEAR_ACTUAL_REMAINING;
                            NON_LINEAR_ACTUAL_REMAINING -= (int)step;
                        }
                        else NON_LINEAR_ACTUAL_REMAINING = 0;


                        // Scrolling up lowers the timecode, which matches the mouse-move rule that
                        // moving up lowers it.
                        if (_fallScrollUp) step *= -1;    // if going up, invert

                        // The step is truncated to int when added, so 19.5 advances 19. The basis
                        // is updated too, so a later in-grid move continues from here instead of
                        // jumping back.
                        uint timecode = (uint)((int)_panViewModel.FallPauseTimecode + (int)step);
                        _fallPauseTimecodeBasis = timecode;
                        _panViewModel.FallPauseTimecode = timecode;
                    }

                    // Sets the pace: at most 20 timecode updates per second while the pointer
                    // stays in a zone.
                    Thread.Sleep(50);
                }
            }
        }
        #endregion Gridline Mouse Handlers

        #region Slice Filter Click Events .....................................

        /// <summary>
        /// Returns to live display. The next waterfall drag will freeze again at the newest
        /// timecode.
        /// </summary>
        private void btnLive_Click(object sender, RoutedEventArgs e)
        {
            _panViewModel.FallIsLive = true;
        }
        #endregion Slice Filter Click Events

        #region Image Mouse Handlers ...............................................

        /// <summary>
        /// Mouse is pushed in area that is not HzMarker or VbMarker
        /// Only active if _panViewModel.Panadapter is not null
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PanadapterImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Position is taken relative to this control and kept for pan deltas and the
            // context-menu commands.
            Point p = e.GetPosition(this);
            _mouseX = p.X;

            // if this click is only 2 times, its gotta be a click (tune) event
            if (e.ClickCount == 2)
            {
                Int64 hz = PointToFreqHz(p);
                // Only a press with ClickCount exactly 2 tunes. The frequency is converted from Hz
                // back to MHz for ClickTuneRequest. A double press still goes on to start a pan
                // drag.
                _panViewModel.ClickTuneRequest(hz * 0.000001);
            }

            _dragMode = DragMode.FreqPan;   // set drag mode

            Mouse.Capture(this.PanadapterImage);
            e.Handled = true;
        }

        private void PanadapterImage_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Records X for the New Slice and New TNF menu commands. No drag mode is set, so moves
            // with the right button do nothing.
            Point p = e.GetPosition(this);
            _mouseX = p.X;
            Mouse.Capture(this.PanadapterImage);
            e.Handled = true;
        }

        /// <summary>
        /// Frequency Zoom
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gridHText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Starts a zoom drag on the frequency labels and records X, bandwidth and center
            // frequency at the press. gridHText_MouseMove computes every step from these values.
            if (_panViewModel == null) return;

            // record the mouse click position
            Point p = e.GetPosition(this);
            _mouseX = p.X;
            // set drag mode
            _dragMode = DragMode.FreqZoom;
            // capture the mouse
            Mouse.Capture(this.gridHText);

            // record the current values for computing zoom later
            this._freqZoomXBasis = p.X;
            this._freqZoomBandwidthBasis = _panViewModel.Bandwidth;
            this._freqZoomCenterFreqBasis = _panViewModel.CenterFreq;

            e.Handled = true;
        }

        /// <summary>
        /// Strength Ref Move
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gridVText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Starts a dBm window drag. Only Y is recorded, because each move shifts by its delta
            // from the previous move.
            if (_panViewModel == null) return;

            // record the current mouse position
            Point p = e.GetPosition(this);
            _mouseY = p.Y;
            // set the drag mode
            _dragMode = DragMode.StrengthRefMove;
            // capture the mouse
            Mouse.Capture(this.gridVText);

            e.Handled = true;
        }

        /// <summary>
        /// Tears the view down: wakes the scroll thread so it can exit, nulls three grid fields,
        /// has slice and TNF children unhook with false, saves the tile layout, deregisters from
        /// the main view model and removes its handlers. sendCommands goes only to the view model's
        /// OnClose.
        /// </summary>
        internal void Close(bool sendCommands)
        {
            closing = true;
            // closing is set before the signal so the woken thread leaves its outer loop instead
            // of waiting again.
            _semFallScroll.Set();

            // kill stuff
            gridVLines = null;
            gridHLines = null;
            gridGridDisplay = null;

            // kill the events so gc will actually collect this control
            // Slices + TNFs
            DependencyObjectExtension.FindChildren<SliceFlagView>(this).ForEach(x => { x.SliceFlagView_Unloaded(this, null, false); });
            // Every SliceFlagView and TNFView in the visual tree is told to unload, not only the
            // ones added through AddSliceView or AddTNFView.
            DependencyObjectExtension.FindChildren<TNFView>(this).ForEach(x => { x.TNFView_Unloaded(this, null, false); });

            // Save Placements of panadapter
            if (this._panViewModel != null)
            {
                // The layout is stored only while the tile controller is visible. Otherwise the
                // previously saved string is left as it is. Only the in-memory settings value is
                // assigned here.
                if (this.TilePanController.IsVisible)
                {
                    switch (_panViewModel.Panadapter.StreamID)
                    {
                        case 1073741824:
                            Properties.Settings.Default.PanSize0 = this.TilePanController.SaveLayout();
                            break;
                        case 1073741825:
                            Properties.Settings.Default.PanSize1 = this.TilePanController.SaveLayout();
                            break;
                        case 1073741826:
                            Properties.Settings.Default.PanSize2 = this.TilePanController.SaveLayout();
                            break;
                        case 1073741827:
                            Properties.Settings.Default.PanSize3 = this.TilePanController.SaveLayout();
                            break;
                        case 1073741828:
                            Properties.Settings.Default.PanSize4 = this.TilePanController.SaveLayout();
                            break;
                        case 1073741829:
                            Properties.Settings.Default.PanSize5 = this.TilePanController.SaveLayout();
                            break;
                        case 1073741830:
                            Properties.Settings.Default.PanSize6 = this.TilePanController.SaveLayout();
                            break;
                        case 1073741831:
                            Properties.Settings.Default.PanSize7 = this.TilePanController.SaveLayout();
                            break;
                    }
                }
            }

            // Global events
            if (_mainViewModel != null)
            {
                // After this, handlers that check _mainViewModel for null, such as the focus
                // holds, do nothing.
                _mainViewModel.RemovePanadapterViewModel(_panViewModel);
                _mainViewModel = null;
            }

            // remove PropertyChanged event handler; this is the main reason the Garbage
            // collector couldn't clean up this control
            if (_panViewModel != null)
            {
                // Removed before OnClose, so property changes raised while the view model closes
                // do not reach this view.
                _panViewModel.PropertyChanged -= PanadapterViewModel_PropertyChanged;

                _panViewModel.OnClose(sendCommands);
                // After this, every handler guarded by a _panViewModel null check does nothing.
                _panViewModel = null;

                // Size Events
                this.tilePanadapter.SizeChanged -= tilePanadapter_SizeChanged;
                this.tileWaterfall.SizeChanged -= tileWaterfall_SizeChanged;

                // Click events
                this.btnZoomIn.Click -= btnZoomIn_Click;
                this.btnZoomOut.Click -= btnZoomOut_Click;
                this.btnStretchUp.Click -= btnStretchUp_Click;
                this.btnStretchDown.Click -= btnStretchDown_Click;

                // Mouse Events
                this.PanadapterImage.MouseLeftButtonDown -= PanadapterImage_MouseLeftButtonDown;
                this.PanadapterImage.MouseLeftButtonUp -= PanadapterImage_MouseLeftButtonUp;
                this.PanadapterImage.MouseRightButtonDown -= PanadapterImage_MouseRightButtonDown;
                this.PanadapterImage.MouseMove -= PanadapterImage_MouseMove;

                this.WaterfallImage.MouseLeftButtonDown -= PanadapterImage_MouseLeftButtonDown;
                this.WaterfallImage.MouseLeftButtonUp -= PanadapterImage_MouseLeftButtonUp;
                this.WaterfallImage.MouseRightButtonDown -= PanadapterImage_MouseRightButtonDown;
                this.WaterfallImage.MouseMove -= PanadapterImage_MouseMove;

                this.gridVText.MouseLeftButtonDown -= gridVText_MouseLeftButtonDown;
                this.gridVText.MouseLeftButtonUp -= PanadapterImage_MouseLeftButtonUp;
                this.gridVText.MouseMove -= gridVText_MouseMove;

                this.gridHText.MouseLeftButtonDown -= gridHText_MouseLeftButtonDown;
                this.gridHText.MouseLeftButtonUp -= PanadapterImage_MouseLeftButtonUp;
                this.gridHText.MouseMove -= gridHText_MouseMove;

                this.gridFallVText.MouseLeftButtonDown -= gridFallVText_MouseLeftButtonDown;
                this.gridFallVText.MouseLeftButtonUp -= gridFallVText_MouseLeftButtonUp;
                this.gridFallVText.MouseMove -= gridFallVText_MouseMove;
            }
        }
        
        /// <summary>
        /// Halves the bandwidth, for example 0.2 to 0.1. AutoCenter is turned on only around this
        /// one assignment.
        /// </summary>
        private void btnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            if (_panViewModel != null)
            {
                _panViewModel.AutoCenter = true;
                _panViewModel.Bandwidth *= 0.5;
                _panViewModel.AutoCenter = false;
            }
        }

        /// <summary>
        /// Doubles the bandwidth, for example 0.2 to 0.4, again with AutoCenter on only for this
        /// assignment.
        /// </summary>
        private void btnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            if (_panViewModel != null)
            {
                _panViewModel.AutoCenter = true;
                _panViewModel.Bandwidth *= 2;
                _panViewModel.AutoCenter = false;
            }
        }

        /// <summary>
        /// Sets the basic variables needed for mouse move event handling
        /// This event applies to (at a minimum) the 4 corner labels and the two image containers
        /// </summary>
        /// <param name="sender">object that is sending</param>
        /// <param name="e">mouse event meta data</param>
        private void PanadapterImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Shared release handler for both images and both axis label grids. It ends any pan,
            // zoom or dBm drag and resets the tracking fields to NaN. The waterfall label grid has
            // its own release handler.
            Mouse.Capture(null);
            this._mouseX = Double.NaN;
            this._mouseY = Double.NaN;
            _freqZoomXBasis = Double.NaN;
            _freqZoomBandwidthBasis = Double.NaN;
            _freqZoomCenterFreqBasis = Double.NaN;

            _dragMode = DragMode.None;
            e.Handled = true;
        }

        /// <summary>
        /// Moving right by change pixels lowers CenterFreq by change × PixelDeltaFrequency, so the
        /// spectrum follows the pointer. Example: PixelDeltaFrequency 0.0001 and a 50 px drag right
        /// lower the center by 0.005. Each move uses its delta from the previous move.
        /// </summary>
        private void PanadapterImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (_mouseX == Double.NaN) return;							// ignore it if we're not tracking the mouse
            if (e.LeftButton != MouseButtonState.Pressed) return;		// ignore it if button not down
            if (_dragMode != DragMode.FreqPan) return;                  // ignore if not dragging panadapter

            double x = e.GetPosition(this).X;	// get position, relative to this user control
            double change = (x - _mouseX);			// calculate point difference
            _mouseX = x;				// update mouse position

            if (change == 0) return;
            _panViewModel.CenterFreq -= change * _panViewModel.PixelDeltaFrequency;
        }

        /// <summary>
        /// Handles the Dragging of the X Axis labels
        /// X Axis labels control the horizontal zoom of the pan view
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gridHText_MouseMove(object sender, MouseEventArgs e)
        {
            // Bandwidth comes from total movement since the press. Moving right narrows the span
            // and moving left widens it. Example with basis 0.2 and PanWidth 1000: 100 px right
            // gives -0.02, so 0.18; 100 px left gives +0.02 × 3.5 = 0.07, so 0.27. The code makes
            // leftward drags change faster.
            if (_mouseX == Double.NaN) return;							// ignore it if we're not tracking the mouse
            if (e.LeftButton != MouseButtonState.Pressed) return;		// ignore it if button not down
            if (_dragMode != DragMode.FreqZoom) return;                 // ignore if not dragging panadapter

            // get position and delta change
            double x = e.GetPosition(this).X;
            double change = (x - _mouseX);
            // update mouse pointer location
            _mouseX = x;
            // no change in mouse pointer, ignore it
            if (change == 0) return;

            // new bandwidth
            change = x - _freqZoomXBasis;                                  // total mouse movement
            double bandwidthChange = -change * (_freqZoomBandwidthBasis / _panViewModel.PanWidth);  // scale movement
            if (change < 0)                                                        // if we are reducing bandwidth
                bandwidthChange *= 3.5;                                             // move faster
            double bandwidth = _freqZoomBandwidthBasis + bandwidthChange;
            // The value is read back so the center computation uses whatever the view model holds
            // after the assignment.
            _panViewModel.Bandwidth = bandwidth;
            bandwidth = _panViewModel.Bandwidth;

            // center freq
            double xFraction = _freqZoomXBasis / _panViewModel.PanWidth;           // fract X mouse position at click
            // Keeps the frequency under the press at the same fraction of the width. Example:
            // center 14.1, basis span 0.2, press at 750 of 1000 gives fraction 0.75 and frequency
            // 14.15. With new span 0.1, newZoomXFraction is 1.0, so the center becomes 14.1 + 0.25
            // × 0.1 = 14.125 and 14.15 again sits at 0.75.
            double zoomCenterFreq = (_freqZoomCenterFreqBasis - _freqZoomBandwidthBasis / 2) + (xFraction) * _freqZoomBandwidthBasis;   // freq at mouse pos at click
            double newZoomXFraction = (zoomCenterFreq - (_freqZoomCenterFreqBasis - (bandwidth / 2))) / bandwidth;                      // fract X pos at new bw
            double newCenterFreq = _freqZoomCenterFreqBasis + (newZoomXFraction - xFraction) * bandwidth;
            _panViewModel.CenterFreq = newCenterFreq;
        }

        /// <summary>
        /// Both ends move by change × PixelDeltaDbm, so the window shifts and its range stays the
        /// same. If either end would pass MaxDbm or MinDbm, the whole move is dropped and _mouseY
        /// has already advanced, so the rejected pixels are not applied later.
        /// </summary>
        private void gridVText_MouseMove(object sender, MouseEventArgs e)
        {
            if (_mouseY == Double.NaN) return;							// ignore it if we're not tracking the mouse
            if (e.LeftButton != MouseButtonState.Pressed) return;		// ignore it if button not down
            if (_dragMode != DragMode.StrengthRefMove) return;          // ignore if not dragging panadapter

            double y = e.GetPosition(this).Y;           // get position, relative to this user control
            double change = (y - _mouseY);				// calculate point difference
            _mouseY = y;				// update mouse position

            if (change == 0) return;

            double deltaDbm = change * _panViewModel.PixelDeltaDbm;
            double newHighDbm = _panViewModel.HighDbm + deltaDbm;
            double newLowDbm = _panViewModel.LowDbm + deltaDbm;

            if (newHighDbm > _panViewModel.MaxDbm || newLowDbm < _panViewModel.MinDbm) return;

            _panViewModel.HighDbm = newHighDbm;
            _panViewModel.LowDbm = newLowDbm;
        }
        #endregion Image Mouse Handlers

        #region Size Events .......................................................

        /// <summary>
        /// Called when the panadapter tile is changed
        /// Updates the pan view model with the new sizes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tilePanadapter_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Sizes are rounded to whole pixels. The waterfall labels are created here the first
            // time a size arrives, because their offset measurement needs the view model.
            if (_panViewModel == null) return;

            _panViewModel.PanWidth = (int)Math.Round(e.NewSize.Width);
            _panViewModel.PanHeight = (int)Math.Round(e.NewSize.Height);

            UpdateWaterfallLabels();
        }

        // Private Member Function:
        //   UpdateWaterfallLabels()
        //   
        // Description:
        //   Creates the Waterfall labels (if it needs to) and updates the font offset
        //   - executed on pan load event and waterfall size changes
        //   - relies on HighFreq , PanWidth and the font as being all set
        private void UpdateWaterfallLabels()
        {
            // Creates 87 TextBlocks once. Each binds margin, text and visibility to the same index
            // of three lists on the inherited DataContext. The height of "-" plus its
            // OverhangAfter is measured once and handed to the view model as FallLabelFontOffset.
            if (this._fallLabels == null)
            {
                this._fallLabels = new TextBlock[87];

                double offset = 0;

                for (int i = 0; i < 87; i++)
                {
                    this._fallLabels[i] = new TextBlock();
                    this._fallLabels[i].FontFamily = new System.Windows.Media.FontFamily("NapoliSerial Xlight");
                    this._fallLabels[i].Foreground = new SolidColorBrush(Colors.White);
                    this._fallLabels[i].HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    // These bindings have only a path, so they resolve against the DataContext
                    // inherited from this control.
                    this._fallLabels[i].SetBinding(FrameworkElement.MarginProperty, "FallLabelMarginList[" + i + "]");
                    this._fallLabels[i].SetBinding(TextBlock.TextProperty, "FallLabelTextList[" + i + "]");
                    this._fallLabels[i].SetBinding(VisibilityProperty, "FallLabelVisibilityList[" + i + "]");
                    this.gridFallVText.Children.Add(this._fallLabels[i]);

                    TextBlock tb = this._fallLabels[i];

                    if (offset == 0)
                    {
                        FormattedText ft = new FormattedText("-", System.Globalization.CultureInfo.InvariantCulture, 
                            FlowDirection.LeftToRight, new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, tb.Foreground);
                        offset = ft.Height + ft.OverhangAfter;
                    }
                }

                if (_panViewModel != null)
                    this._panViewModel.FallLabelFontOffset = offset;
            }
        }

        /// <summary>
        /// Called when the waterfall tile is changed
        /// Updates the pan view model with the new sizes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tileWaterfall_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The height sent to the view model is the tile height less 19 px, never below 0.
            // Example: 219 becomes 200, and 10 becomes 0.
            if (_panViewModel == null) return;

            double height;
            height = e.NewSize.Height - 19;
            if (height < 0) height = 0;

            _panViewModel.FallWidth = (int)Math.Round(e.NewSize.Width);
            _panViewModel.FallHeight = (int)Math.Round(height);
        }
        #endregion Size Events

        #region Band Button Click Handlers ......................................

        private void chkBandHF_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox caption is the band name passed to SetBand, except two captions that
            // map to fixed band codes. IsChecked is reset so the checkbox works like a button.
            CheckBox cb = sender as CheckBox;
            if (cb == null) return;

            if (cb.Content.ToString() == "WWV")
                _panViewModel.SetBand("33");    // stupid guv'ment regulation, call it a ham radio band (sigh)
            else if (cb.Content.ToString() == "GEN")
                _panViewModel.SetBand("34");    // (sigh)
            else
                _panViewModel.SetBand(cb.Content.ToString());

            // reset checked
            cb.IsChecked = false;
        }

        private void chkBandXvtr_Click(object sender, RoutedEventArgs e)
        {
            // The band number is parsed from the checkbox name starting at index 11, as in a name
            // like chkBandXvtr3, and treated as 1-based. That position becomes a transverter
            // index, and "X" plus the index is sent. A short name, a non-numeric suffix or a
            // negative index sends nothing.
            CheckBox cb = sender as CheckBox;
            if (cb == null) return;

            // reset checked
            cb.IsChecked = false;

            if (cb.Name.Length < 12) return;

            int pos;
            bool result = int.TryParse(cb.Name.Substring(11), out pos);
            if (result == false) return;

            int index = _mainViewModel.GetXvtrIndexFromOrder(pos - 1);
            if (index < 0) return;

            _panViewModel.SetBand("X" + index);
        }

        private void chkBandSwitchToXvtr_Click(object sender, RoutedEventArgs e)
        {
            // Switches the band panel from the HF grid to the transverter grid, unchecking the
            // switch so it works like a button.
            this.chkBandSwitchToXvtr.IsChecked = false;
            this.gridBandHF.Visibility = Visibility.Hidden;
            this.gridBandXvtr.Visibility = Visibility.Visible;
        }

        private void chkBandSwitchToHF_Click(object sender, RoutedEventArgs e)
        {
            // Switches back to the HF band grid, the reverse of the transverter switch.
            this.chkBandSwitchToHF.IsChecked = false;
            this.gridBandHF.Visibility = Visibility.Visible;
            this.gridBandXvtr.Visibility = Visibility.Hidden;
        }
        #endregion Band Button Click Handlers

        #region Addins ............................................................

        /// <summary>
        /// Adds a slice view
        /// used when creating slices locally
        /// </summary>
        /// <param name="sliceViewModel"></param>
        private void AddSliceView(SliceViewModel sliceViewModel)
        {
            // Builds five controls that share one slice view model: flag, filter, a transparent
            // second filter in gridPan, filter widget, and off-screen indicator. Each goes into
            // its own layer grid. The flag is cached so OptimizeSliceFlags can skip a tree search.
            _mainViewModel.AddSliceViewModel(sliceViewModel);

            var sliceFlagCtl = new SliceFlagView(_mainViewModel, _panViewModel, sliceViewModel);
            var sliceFilterCtl = new SliceFilterView(_mainViewModel, _panViewModel, sliceViewModel);
            var sliceActiveFilterCtl = new SliceFilterView(_mainViewModel, _panViewModel, sliceViewModel);
            sliceActiveFilterCtl.Opacity = 0;   // hack for minDepth
            var sliceFilterWidgetCtl = new SliceFilterWidgetView(_mainViewModel, _panViewModel, sliceViewModel);
            var sliceOffScreenCtl = new SliceOffScreenView(_mainViewModel, _panViewModel, this, sliceViewModel);

            gridSliceFlag.Children.Add(sliceFlagCtl);
            gridSliceFilter.Children.Add(sliceFilterCtl);
            gridPan.Children.Add(sliceActiveFilterCtl);
            gridSliceFilterWidget.Children.Add(sliceFilterWidgetCtl);
            gridSliceOffScreen.Children.Add(sliceOffScreenCtl);

            // cache reference of slice flag list
            _whole_slice_flag_list.Add(sliceFlagCtl);
        }

        /// <summary>
        /// Restacks the visible off-screen indicators on each side around the vertical middle.
        /// </summary>
        public void UpdateOffScreenIndicatorPositions()
        {
            _updateOffScreenMarginsLeft();
            _updateOffScreenMarginsRight();
        }

        /// <summary>
        /// Casts every child of gridSliceOffScreen to SliceOffScreenView, so that grid must hold
        /// only those controls. Counts the visible ones on the left.
        /// </summary>
        private int _getOffScreenIndicatorsLeft()
        {
            int count = 0;
            foreach (SliceOffScreenView control in gridSliceOffScreen.Children)
            {
                if (control.IsVisible && control.VisualState == SliceVisualState.OffScreenLeft)
                    count++;
            }
            return count;
        }

        private int _getOffScreenIndicatorsRight()
        {
            int count = 0;
            foreach (SliceOffScreenView control in gridSliceOffScreen.Children)
            {
                if (control.IsVisible && control.VisualState == SliceVisualState.OffScreenRight)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Vertical spacing per indicator: button height plus 50 px.
        /// </summary>
        private double _getOffScreenIndicatorHeight(Button offScreenButton) 
        { 
            return offScreenButton.Height + 50; 
        }

        /// <summary>
        /// Centers the visible left indicators in child order using their top margins. Example with
        /// button height 30 (spacing 80): three indicators give half_point 1 and tops -80, 0, 80;
        /// four give half_point 2 and -160, -80, 0, 80.
        /// </summary>
        private void _updateOffScreenMarginsLeft()
        {
            int count = _getOffScreenIndicatorsLeft();
            int half_point = count / 2;
            int pos = 0;

            double start, margin;

            // left
            foreach (SliceOffScreenView control in gridSliceOffScreen.Children)
            {
                if (control.IsVisible && control.VisualState == SliceVisualState.OffScreenLeft)
                {
                    start = -1 * half_point * _getOffScreenIndicatorHeight(control.OffScreenIndicatorLeft);
                    margin = start + (_getOffScreenIndicatorHeight(control.OffScreenIndicatorLeft) * pos++);

                    Thickness t = control.OffScreenIndicatorLeft.Margin;
                    control.OffScreenIndicatorLeft.Margin = new Thickness(t.Left, margin, t.Right, t.Bottom);
                }
            }
        }

        /// <summary>
        /// Same centering as the left side, applied to indicators whose state is OffScreenRight.
        /// </summary>
        private void _updateOffScreenMarginsRight()
        {
            int count = _getOffScreenIndicatorsRight();
            int half_point = count / 2;
            int pos = 0;

            double start, margin;

            // right
            foreach (SliceOffScreenView control in gridSliceOffScreen.Children)
            {
                if (control.IsVisible && control.VisualState == SliceVisualState.OffScreenRight)
                {
                    start = -1 * half_point * _getOffScreenIndicatorHeight(control.OffScreenIndicatorRight);
                    margin = start + (_getOffScreenIndicatorHeight(control.OffScreenIndicatorRight) * pos++);

                    Thickness t = control.OffScreenIndicatorRight.Margin;
                    control.OffScreenIndicatorRight.Margin = new Thickness(t.Left, margin, t.Right, t.Bottom);
                }
            }
        }

        /// <summary>
        /// The line is added before the flag, so the flag is drawn above it in the same grid.
        /// </summary>
        private void AddTNFView(TNFViewModel tnfViewModel)
        {
            _mainViewModel.AddTNFViewModel(tnfViewModel);

            var tnfFlagCtl = new TNFFlag(_radio, _mainViewModel, _panViewModel, tnfViewModel);
            var tnfLineCtl = new TNFView(_radio, _mainViewModel, _panViewModel, tnfViewModel);

            gridTNF.Children.Add(tnfLineCtl);
            gridTNF.Children.Add(tnfFlagCtl);
        }

        /// <summary>
        /// "Add Slice" button is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnAddSlice_Click(object sender, RoutedEventArgs e)
        {
            // The controls exist before Init runs, and the slice is registered with the main view
            // model only after Init. Flags are then re-sided for the new slice.
            _panViewModel.AllowNewSlices = false;
            double freq = _panViewModel.CenterFreq;

            SliceViewModel sliceViewModel = new SliceViewModel(_mainViewModel);

            // add the view
            AddSliceView(sliceViewModel);

            // initialize from the radio (create a new slice on the radio)
            sliceViewModel.Init(_radio, _panViewModel, "");

            _mainViewModel.AddSlice(sliceViewModel.Slice);

            OptimizeSliceFlags();
        }

        private void btnAddTNF_Click(object sender, RoutedEventArgs e)
        {
            // Asks the radio for a TNF with frequency 0 on this panadapter's stream.
            _radio.RequestTNF(0, _panViewModel.Panadapter.StreamID);
        }

        /// <summary>
        /// Adds a Slice that was created on the radio
        /// </summary>
        /// <param name="slice"></param>
        public void AddExistingSlice(Slice slice)
        {
            // May be called from a radio event thread. Off the UI thread the same work is queued
            // with BeginInvoke, so the slice appears only after this call returns.
            if (this.Dispatcher.CheckAccess())
            {
                SliceViewModel sliceViewModel = new SliceViewModel(_mainViewModel);

                // add the view
                AddSliceView(sliceViewModel);

                // initialize with the radio
                sliceViewModel.Init(_radio, slice);

                // add slice
                _mainViewModel.AddSlice(slice);
                // add view_model
                _mainViewModel.AddSliceViewModel(sliceViewModel); 

                OptimizeSliceFlags();
            }
            else
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    SliceViewModel sliceViewModel = new SliceViewModel(_mainViewModel);

                    // add the view
                    AddSliceView(sliceViewModel);

                    // initialize with the radio
                    sliceViewModel.Init(_radio, slice);

                    // add slice
                    _mainViewModel.AddSlice(slice);
                    // add view_model
                    _mainViewModel.AddSliceViewModel(sliceViewModel); 

                    OptimizeSliceFlags();
                }));
            }
        }

        /// <summary>
        /// Adds a TNF that was created on the radio
        /// </summary>
        /// <param name="tnf"></param>
        public void AddExistingTNF(TNF tnf)
        {
            // Same dispatch pattern as AddExistingSlice, for a TNF created on the radio. Here the
            // view is added before the view model is initialized.
            if (this.Dispatcher.CheckAccess())
            {
                TNFViewModel tnfViewModel = new TNFViewModel();

                // add the view
                AddTNFView(tnfViewModel);

                // initialize with the radio
                tnfViewModel.Init(_radio, tnf);

                // add tnf
                _mainViewModel.AddTNF(tnf);
                // add view_model
                _mainViewModel.AddTNFViewModel(tnfViewModel);
            }
            else
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    TNFViewModel tnfViewModel = new TNFViewModel();

                    // add the view
                    AddTNFView(tnfViewModel);

                    // initialize with the radio
                    tnfViewModel.Init(_radio, tnf);

                    // add tnf
                    _mainViewModel.AddTNF(tnf);
                    // add view_model
                    _mainViewModel.AddTNFViewModel(tnfViewModel);
                }));
            }
        }
        #endregion Addins

        #region RF Gain/Marker Functions ....................................

        /// <summary>
        /// Updates the rf gain markers to display radio specific settings
        /// </summary>
        private void UpdateRFGainMarkers()
        {
            // Places one marker per value in RFGainMarkers on a grid named gridMarker inside the
            // slider. If that grid is not found yet, it returns without setting markers_done, so a
            // later call retries. Example: range -10..30, marker 10, grid width 200, marker width
            // 9 gives 0.5 × 200 - 4.5 = 95.5 px.
            if (markers_done) return;

            if (_panViewModel == null) return;
            if (_panViewModel.RFGainMarkers == null) return;

            Grid grid = null;
            DependencyObjectExtension.FindChildren<Grid>(this.sliderRFGain).ForEach(x => 
            {
                if (x.Name == "gridMarker")
                    grid = x;
            });

            if (grid == null) return;

            markers_done = true;
            grid.Children.Clear();

            foreach (int marker in _panViewModel.RFGainMarkers)
            {
                double value = (double)marker;
                SliderMarker mark = new SliderMarker();
                var pixelPos = (value - _panViewModel.RFGainLow) / (_panViewModel.RFGainHigh - _panViewModel.RFGainLow) * grid.Width - (mark.Width / 2);
                mark.HorizontalAlignment = HorizontalAlignment.Left;
                mark.Margin = new Thickness(pixelPos, 0, -4.5, 0);
                grid.Children.Add(mark);
            }
        }
        #endregion RF Gain Functions

        #region Tuning Slices Functions ........................................

        /// <summary>
        /// True if active slice is in this panadapter
        /// </summary>
        /// <returns></returns>
        private bool ActiveSliceInThisPanadapter()
        {
            // Searches this control's visual tree on every call and compares slice view model
            // references with the active slice.
            if (_mainViewModel == null) return false;
            if (_mainViewModel.ActiveSlice == null) return false;

            // get a list of all the sliceFlags in grid 'gridSlice'
            List<SliceFlagView> sliceFlagList = this.FindChildren<SliceFlagView>();

            // iterate through them to see if our active slice model is referenced by one of our slice flags
            foreach (SliceFlagView sliceFlag in sliceFlagList)
            {
                if (sliceFlag.SliceViewModel == _mainViewModel.ActiveSlice) return true;
            }

            // otherwise it was not found, so return false
            return false;
        }

        /// <summary>
        /// Tunes the app active slice to the given location
        /// </summary>
        /// <param name="p">Point index in the panadapter </param>
        private void TuneActiveSlice(Point p)
        {
            // Snapping uses integer division, so it rounds toward zero. Example: 14,074,321 Hz
            // with step 1000 becomes 14,074,000. The result is set in MHz, rounded to 6 decimals,
            // which is whole Hz.
            if (_mainViewModel == null) return;
            if (_mainViewModel.ActiveSlice == null) return;

            // convert X/Y to freq
            Int64 hz = PointToFreqHz(p);

            // perform tune based upon what the step size is
            int step = _mainViewModel.ActiveSlice.TuneStep;
            if (_mainViewModel.RadioViewModel.SnapTune)
                hz = (hz / step) * step;	// snap to nearest tune size

            _mainViewModel.ActiveSlice.Freq = Math.Round(hz * 0.000001, 6);
        }

        private Int64 PointToFreqHz(Point p)
        {
            // Scales PixelToFreq's result by 1e6 and rounds to whole Hz. Callers multiply by
            // 0.000001 to get back to the view model's unit.
            return (Int64)Math.Round(_panViewModel.PixelToFreq(p.X) * 1e6);
        }
        #endregion Tuning Slices Functions

        #region New Slice and TNF Functions ..........................................

        private void CreateNewSliceAtXPoint(double X)
        {
            // Uses step 100 when there is no active slice. Snapping adds half a step before
            // dividing, so it rounds to the nearest step. Example: 14,074,560 Hz with step 1000
            // becomes 14,075,000.
            _panViewModel.AllowNewSlices = false;
            if (_mainViewModel == null) return;

            Int64 hz = (Int64)Math.Round(_panViewModel.PixelToFreq(X) * 1e6);

            int step = 100;
            if (_mainViewModel.ActiveSlice != null) step = _mainViewModel.ActiveSlice.TuneStep;

            if (_mainViewModel.RadioViewModel.SnapTune)
                hz = ((hz + step/2) / step) * step; // snap to nearest tune size

            double mouseFreq = Math.Round(hz * 0.000001, 6);

            SliceViewModel sliceViewModel = new SliceViewModel(_mainViewModel);

            // add the view
            AddSliceView(sliceViewModel);

            sliceViewModel.Init(_radio, _panViewModel, "", mouseFreq);

            _mainViewModel.AddSlice(sliceViewModel.Slice);

            OptimizeSliceFlags();
        }

        private void CreateNewTNFAtXPoint(double X)
        {
            // Converts X to whole Hz and back to MHz, then asks the radio for a TNF at that
            // frequency on this stream.
            if (_mainViewModel == null) return;

            Int64 hz = (Int64)Math.Round(_panViewModel.PixelToFreq(X) * 1e6);
            double mouseFreq = Math.Round(hz * 0.000001, 6);

            _radio.RequestTNF(mouseFreq, _panViewModel.Panadapter.StreamID);

            return;
        }
        #endregion

        #region Flag Overlapping Optimizer ..................................

        /// <summary>
        /// Chooses left or right for each on-screen slice flag to minimize hidden area. It tries
        /// all 2^n side patterns, takes each flag's span clipped to the control, trims it by other
        /// flags covering its ends, and sums the hidden fraction. Cost grows as 2^n × n². Diversity
        /// slices ignore the result.
        /// </summary>
        private void OptimizeSliceFlags()
        {
            // create a list of only active slice flags
            List<SliceFlagView> sliceFlagList = new List<SliceFlagView>();

            // A count mismatch means flags were added or removed outside AddSliceView, so the
            // cache is rebuilt from the visual tree.
            if (gridSliceFlag.Children.Count != _whole_slice_flag_list.Count)
            {
                _whole_slice_flag_list = this.FindChildren<SliceFlagView>();
            }

            foreach (SliceFlagView sliceFlag in _whole_slice_flag_list)
            {
                // Bounds are strict, so a slice exactly at LowFreq or HighFreq, or off screen, is
                // left out of the optimization.
                if (sliceFlag.SliceViewModel.Freq > _panViewModel.LowFreq && sliceFlag.SliceViewModel.Freq < _panViewModel.HighFreq)
                    sliceFlagList.Add(sliceFlag);
            }

            if (sliceFlagList.Count == 0) return;

            // Bit j of a combination index stands for flag j; the value 1 means flipped right.
            int combinations = (int)Math.Pow(2, sliceFlagList.Count);

            double[] errors = new double[combinations];

            // Every flag is assumed to be as wide as the first. A zero width means layout has not
            // happened yet, and the method gives up.
            double flagWidth = sliceFlagList[0].Width;
            if (flagWidth == 0) return;

            // iterate through the combinations, calculate the overlapping errors
            // go down the "left" column first (bitmask = 0), then go down "right"
            for (int i = 0; i < combinations; i++)
            {
                // calculate the overlapping error
                // only count overlapping if they are bot flipped right or bot flipped left
                double[] leftMostPoints = new double[sliceFlagList.Count];
                double[] rightMostPoints = new double[sliceFlagList.Count];

                for (int j = 0; j < sliceFlagList.Count; j++)
                {
                    SliceFlagView sliceFlag = sliceFlagList[j];

                    bool flipped = false;
                    // Example: combination 5 (binary 101) puts flags 0 and 2 on the right and flag
                    // 1 on the left.
                    if ((i & (int)Math.Pow(2, j)) != 0) flipped = true;

                    double center = sliceFlag.SliceViewModel.Freq;
                    // RITFreq is in Hz and is converted to MHz, so the flag follows the
                    // RIT-shifted frequency.
                    if (sliceFlag.SliceViewModel.RITOn)
                        center += (double)sliceFlag.SliceViewModel.RITFreq * 0.000001;

                    double pixelPos = _panViewModel.FreqToPixel(center);

                    // A right flag spans [pos, pos+width+4] and a left flag spans [pos-width-4,
                    // pos]. Both are width+4 wide and meet the slice line at one end.
                    if (flipped)
                    {
                        leftMostPoints[j] = pixelPos;
                    }
                    else
                    {
                        leftMostPoints[j] = pixelPos - 4 - flagWidth;
                    }
                    rightMostPoints[j] = leftMostPoints[j] + flagWidth + 4;
                }

                // initialize the current error to 0
                errors[i] = 0;

                // now go through each mini combination (AxB) and see if the range overlaps
                for (int j = 0; j < sliceFlagList.Count; j++)
                {
                    double jStart = leftMostPoints[j];
                    double jEnd = rightMostPoints[j];

                    // Clipping to the control's width counts any part past an edge as hidden.
                    if (jStart < 0) jStart = 0;
                    if (jEnd > this.ActualWidth) jEnd = this.ActualWidth;

                    for (int k = 0; k < sliceFlagList.Count; k++)
                    {
                        if (k == j) continue;

                        // Another flag covering the start pushes the start to that flag's right
                        // end, and one covering the end pulls the end back to its left end. Min
                        // and Max keep start ≤ end. A flag lying wholly inside this span is not
                        // counted.
                        if (leftMostPoints[k] <= jStart && rightMostPoints[k] >= jStart)
                        {
                            jStart = Math.Min(rightMostPoints[k], jEnd);
                        }
                        else if (leftMostPoints[k] <= jEnd && rightMostPoints[k] >= jEnd)
                        {
                            jEnd = Math.Max(leftMostPoints[k], jStart);
                        }
                    }

                    // The span is width+4, so an unhidden flag scores -4/width. Example with width
                    // 100: unhidden gives -0.04, and 54 px visible gives 0.46.
                    double diff = flagWidth - (double)(jEnd - jStart);
                    double error = diff / flagWidth;

                    // Rounding to 6 decimals keeps floating-point noise from deciding between
                    // equal layouts.
                    errors[i] += Math.Round(error, 6);
                }
            }

            // find the combination with the minimum error
            double minValue = double.MaxValue;
            int minIndex = -1;

            // The strict comparison keeps the first minimum, which is the lowest index, so on a
            // tie the pattern with more flags on the left wins.
            for (int i = 0; i < errors.Length; i++)
            {
                if (errors[i] < minValue)
                {
                    minValue = errors[i];
                    minIndex = i;
                }
            }

            // now make that combination happen
            for (int i = 0; i < sliceFlagList.Count; i++ )
            {
                SliceFlagView sliceFlag = sliceFlagList[i];

                // Non-diversity flags take the chosen side, and the state is written only when it
                // differs from the current one.
                if (!sliceFlag.SliceViewModel.DiversityOn)
                {
                    if ((minIndex & (int)Math.Pow(2, i)) != 0)
                    {
                        // flip it right
                        if (sliceFlag.SliceViewModel.VisualState != SliceVisualState.OnScreenInfoRight)
                            sliceFlag.SliceViewModel.VisualState = SliceVisualState.OnScreenInfoRight;
                    }
                    else
                    {
                        // flip it left
                        if (sliceFlag.SliceViewModel.VisualState != SliceVisualState.OnScreenInfoLeft)
                            sliceFlag.SliceViewModel.VisualState = SliceVisualState.OnScreenInfoLeft;
                    }
                }
                else    // it is diversity
                {
                    // For diversity pairs the side is fixed whatever the optimizer found: the
                    // child goes right and the other slice goes left.
                    if (sliceFlag.SliceViewModel.DiversityOn)
                    {
                        if (sliceFlag.SliceViewModel.DiversityChild)
                            sliceFlag.SliceViewModel.VisualState = SliceVisualState.OnScreenInfoRight;
                        else
                            sliceFlag.SliceViewModel.VisualState = SliceVisualState.OnScreenInfoLeft;
                    }
                }
            }
        }
        #endregion

        #region Panadapater Indicators Alignment Function ......................

        /// <summary>
        /// Packs visible indicators from the right edge using their right margins. The first
        /// visible one gets 48, and each next one adds the previous one's Width plus 15. Example
        /// with widths of 40 and all four visible: 48, 103, 158, 213. Hidden indicators keep their
        /// old margins.
        /// </summary>
        private void AlignPanadapterIndicators()
        {
            // to make things easier, we will put the visible items in a dictionary
            Dictionary<CheckBox, Visibility> Indicators = new Dictionary<CheckBox, Visibility>()
                {{chkboxWideBand, _panViewModel.WideVisibility},
                    {chkboxXvtr, _panViewModel.XvtrVisibility}, 
                    {chkboxPreamp, _panViewModel.PreampVisibility}, 
                    {chkboxNBIndicator, _panViewModel.NBIndicatorVisibility}};

            double distance = 0;

            foreach (var Item in Indicators)
            {
                if (Item.Value == Visibility.Visible)
                {
                    Thickness margin = Item.Key.Margin;
                    double leftMargin = 48 + distance;
                    Item.Key.Margin = new Thickness(margin.Left, margin.Top, leftMargin, margin.Bottom);
                    distance += Item.Key.Width + 15;
                }
            }
        }
        #endregion

        #region chkboxMenu Show/Hide Functions ........

        /// <summary>
        /// Given a current number of Hz range, determines the best step size for said range
        /// </summary>
        /// <param name="bw">bandwidth in Hz</param>
        /// <param name="width">panadapter width in pixels</param>
        /// <returns></returns>
        private double CalculateFreqStepSize(double bw, double width)
        {
            // we are using a step down scale consisting of:  1e5, 2e5, and 5e5 ... 1e4, 2e4, and 5e4 ... etc
            double[] steps = new double[3] { 1, 2, 5 };

            // Walks the 1-2-5 series from 1e-6 upward (1e-6, 2e-6, 5e-6, 1e-5, …) and returns the
            // first step with at least 35 px between lines. Example: bandwidth 0.2 over 1000 px
            // rejects 0.005 (25 px) and returns 0.01 (50 px).
            int index = -6;
            int stepIndex = 0;
            double pixel_distance = 0;
            double step = 0;
            // A zero bandwidth gives infinite spacing at once, so the smallest step is returned.
            while (pixel_distance < 35)
            {
                step = steps[stepIndex++] * Math.Pow(10, index);
                if (stepIndex > steps.Length - 1)
                {
                    stepIndex = 0;
                    index++;
                }

                pixel_distance = width / (bw / step);
            }

            return step;
        }

        /// <summary>
        /// This style makes a "smart" decision on the steps in between labels
        /// </summary>
        private void UpdateHText()
        {
            // Labels use a whole multiple of the gridline step, at least 70 px apart, or 140 px
            // once HighFreq is 100 or more. Example: step 0.01 at 50 px becomes label step 0.02 at
            // 100 px, giving ceil(0.2/0.02) = 10 labels.
            if (_panViewModel == null) return;

            double bw = _panViewModel.Bandwidth;        // grab bandwidth
            double width = _panViewModel.PanWidth;      // grab width

            // A negative bandwidth means the view model has no real span yet, and nothing is
            // redrawn.
            if (bw < 0) return;                         // if not initialized yet, parameters would have 0 and NaN as values

            double step = CalculateFreqStepSize(bw, width);
            int count = (int)Math.Ceiling(bw / step);       // how many steps (increments) are there? Also how many labels will there be roughly?
            double distance = width / (bw / step);            // given labels, what's the distance in pixels?


            double text_min_width = 70;
            if (_panViewModel.HighFreq >= 100) text_min_width = 140;

            // this new algorithm does not use the step size from the labels, 
            // instead it iterates step from the start value until the distance between labels is acceptable

            double labelStep = step;
            // Growing by whole multiples keeps labels on gridlines. A label step of 0.03, three
            // grid steps, is possible.
            bool found = distance >= text_min_width;
            while(!found)
            {
                labelStep += step;
                count = (int)Math.Ceiling(bw / labelStep);
                distance = width / (bw / labelStep);
               
                if(distance >= text_min_width) found = true;
            }


            // this is now the correct step to use, since we've iterated
            step = labelStep;
            
            // Existing TextBlocks are reused. Extras are removed from the end and missing ones
            // appended, so the children count equals count.
            if (gridHText.Children.Count > count)
            {
                int extra = gridHText.Children.Count - count;
                gridHText.Children.RemoveRange(count, extra);
            }
            if (gridHText.Children.Count < count)
            {
                int missing = count - gridHText.Children.Count;
                for (int i = 0; i < missing; i++)
                {
                    TextBlock tb = new TextBlock();
                    tb.FontFamily = new FontFamily("NapoliSerial Xlight");
                    tb.Foreground = new SolidColorBrush(Colors.White);
                    tb.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    gridHText.Children.Add(tb);
                }
            }

            double start = _panViewModel.LowFreq;       // grab start freq
            // First label is the first multiple of the label step at or above LowFreq. Example:
            // LowFreq 14.005 with step 0.02 gives ceil(700.25) = 701, so 14.02.
            double firstLabel = Math.Ceiling(start / step) * step;

            double last = 0;
            double width_not_padded = 0;
            // Three decimals normally, four when the step is below 0.001, which then has an extra
            // point inserted below.
            string format = "f3";
            if (step < 1e-3) format = "f4";

            for (int i = 0; i < count; i++)
            {
                TextBlock tb = (TextBlock)gridHText.Children[i];
                double label = firstLabel + (i * step);
                // The shift is the text width of the label rounded to a whole number, measured
                // only when that whole number changes. It moves each label left by about its
                // integer part.
                double rounded = Math.Round(label);

                if (rounded != last)
                {
                    last = rounded;
                    FormattedText ft = new FormattedText(rounded.ToString("f0"), System.Globalization.CultureInfo.InvariantCulture, 
                        FlowDirection.LeftToRight, new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, tb.Foreground);
                    width_not_padded = (int)ft.WidthIncludingTrailingWhitespace;
                }

                tb.Text = label.ToString(format, System.Globalization.CultureInfo.InvariantCulture);

                // Inserts a second point before the last digit. Example: 14.0205 formats as
                // "14.0205" and is shown as "14.020.5".
                if (step < 1e-3)
                    tb.Text = tb.Text.Insert(tb.Text.Length - 1, ".");

                // add pixel overlap / negative pixel correction here
                double left = (int)((label - start) / _panViewModel.PixelDeltaFrequency) - width_not_padded;
                // Left edge is the label's pixel offset from LowFreq, truncated to an int, minus
                // the integer-part width.
                tb.Margin = new Thickness(left, 0, 0, 0);
            }
        }

        /// <summary>
        /// Updates the Vertical Lines to display the appropriate number and location
        /// </summary>
        // Private Member Function:
        //   UpdateVLines()
        //   or   UpdateHzGridLines()
        //   
        // Description:
        //   Updates the Vertical Lines to display the appropriate number and locations
        private void UpdateVLines()
        {
            // Draws a line at every gridline step, so labels fall on every first, second or later
            // line. The start is computed as CenterFreq - Bandwidth/2 here. Example: step 0.01
            // over bandwidth 0.2 gives 20 lines.
            if (_panViewModel == null) return;

            double bw = _panViewModel.Bandwidth;        // grab bandwidth
            double width = _panViewModel.PanWidth;      // grab width

            if (bw < 0) return;                         // if not initialized yet, parameters would have 0 and NaN as values

            double step = CalculateFreqStepSize(bw, width);
            int count = (int)Math.Ceiling(bw / step);       // how many steps (increments) are there? Also how many labels will there be roughly?
            double distance = width / (bw / step);            // given labels, what's the distance in pixels?

            // Same reuse scheme as the labels: trim extras from the end, append missing lines.
            if (gridVLines.Children.Count > count)
            {
                int extra = gridVLines.Children.Count - count;
                gridVLines.Children.RemoveRange(count, extra);
            }
            if (gridVLines.Children.Count < count)
            {
                int missing = count - gridVLines.Children.Count;
                for (int i = 0; i < missing; i++)
                {
                    VerticalGridLine vgl = new VerticalGridLine();
                    vgl.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    gridVLines.Children.Add(vgl);
                }
            }

            double start = _panViewModel.CenterFreq - _panViewModel.Bandwidth / 2;       // grab start freq
            double firstLabel = Math.Ceiling(start / step) * step;

            for (int i = 0; i < count; i++)
            {
                VerticalGridLine vgl = (VerticalGridLine)gridVLines.Children[i];
                double label = firstLabel + (i * step);
                double left = (int)((label - start) / _panViewModel.PixelDeltaFrequency);
                vgl.Margin = new Thickness(left, 0, 0, 0);
            }
        }

        /// <summary>
        /// This style makes a "smart" decision on the steps in between labels
        /// </summary>
        private double CalculateDbmStepSize(double dbm_range, double height)
        {
            // we are using a step down scale consisting of:  1e0, 2e0, and 5e0 ... 1e-1, 2e-1, and 5e-1 ... etc
            double[] steps = new double[3] { 1, 2, 5 };

            // Walks the 1-2-5 series from 0.1 dB and returns the first step with at least 20 px
            // between lines. Example: range 100 dB over 400 px rejects 2 (8 px) and returns 5 (20
            // px).
            int index = -1;
            int stepIndex = 0;
            double pixel_distance = 0;
            double step = 0;
            while (pixel_distance < 20)
            {
                step = steps[stepIndex++] * Math.Pow(10, index);
                if (stepIndex > steps.Length - 1)
                {
                    stepIndex = 0;
                    index++;
                }

                pixel_distance = height / (dbm_range / step);
            }

            return step;
        }
        
        /// <summary>
        /// This style makes a "smart" decision on the steps in between labels
        /// </summary>
        private void UpdateVText()
        {
            // dBm labels use a whole multiple of the gridline step, at least 40 px apart. Example:
            // step 5 at 20 px becomes 10 dB at 40 px, and a -130..-30 window gets labels -130 to
            // -40. A height of 0 or less draws nothing.
            if (_panViewModel == null) return;

            double low = _panViewModel.LowDbm;
            double high = _panViewModel.HighDbm;
            double range = high - low;
            double height = _panViewModel.PanHeight;
            if (height <= 0) return;


            double step = CalculateDbmStepSize(range, height);
            int count = (int)Math.Ceiling(range / step);        // how many steps (increments) are there? Also how many labels will there be roughly?
            double distance = height / (range / step);              // given labels, what's the distance in pixels?


            // this new algorithm does not use the step size from the labels, 
            // instead it iterates step from the start value until the distance between labels is acceptable
            // this creates much more stable results
            double labelStep = step;
            bool found = distance >= 40;
            while (!found)
            {
                labelStep += step;
                count = (int)Math.Ceiling(range / labelStep);
                distance = height / (range / labelStep);

                if (distance >= 40) found = true;
            }


            // this is now the correct step to use, since we've iterated
            step = labelStep;


            // First label is the first multiple of the step at or above LowDbm. If the last label
            // would land above HighDbm, one label is dropped.
            double firstLabel = Math.Ceiling(low / step) * step;

            // handle edge case where the top label is past the pan's height
            if (firstLabel + ((count - 1) * step) > high) count--;

            if (gridVText.Children.Count > count)
            {
                int extra = gridVText.Children.Count - count;
                gridVText.Children.RemoveRange(count, extra);
            }
            if (gridVText.Children.Count < count)
            {
                int missing = count - gridVText.Children.Count;
                for (int i = 0; i < missing; i++)
                {
                    TextBlock tb = new TextBlock();
                    tb.FontFamily = new FontFamily("NapoliSerial Xlight");
                    tb.Foreground = new SolidColorBrush(Colors.White);
                    tb.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    gridVText.Children.Add(tb);
                }
            }

            double width_not_padded = 0;
            for (int i = 0; i < count; i++)
            {
                TextBlock tb = (TextBlock)gridVText.Children[i];
                // Position uses the label truncated to an int, while the text below formats the
                // unrounded value with no decimals.
                double label = (int)(firstLabel + (i * step));
                if (width_not_padded == 0)
                {
                    FormattedText ft = new FormattedText("-", System.Globalization.CultureInfo.InvariantCulture, 
                        FlowDirection.LeftToRight, new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, tb.Foreground);
                    // Measured once: the height of "-" plus its OverhangAfter. Subtracting it
                    // raises each label so its text sits above the gridline at its dBm value.
                    width_not_padded = ft.Height + ft.OverhangAfter;
                }

                tb.Text = (firstLabel + (i * step)).ToString("f0");

                // (previously) the vertical labels were not aligning correctly to the panadapter at times
                double top = (int)(height - ((label - low) / _panViewModel.PixelDeltaDbm)) - (int)width_not_padded;
                // Top is the height minus the label's pixel offset above LowDbm. Example: height
                // 400, PixelDeltaDbm 0.25, low -130, label -100 gives 400 - 120 = 280, minus the
                // text offset.
                tb.Margin = new Thickness(0, top, 0, 0);
            }
        }

        /// <summary>
        /// Updates the Horizontal Lines to display the appropriate number and location
        /// </summary>
        // Private Member Function:
        //   UpdatedBmHorizontaLines()
        //   or   UpdateDbmGridLines()
        //   
        // Description:
        //   Updates the Horizontal Lines to display the appropriate number and locations
        private void UpdateHLines()
        {
            // Draws a line at every dBm grid step, with the same top formula as the labels but no
            // text offset. Here count truncates instead of rounding up. Example: range 100 with
            // step 5 gives 20 lines from -130, the last at -35.
            if (_panViewModel == null) return;

            double low = _panViewModel.LowDbm;       // lower end
            double high = _panViewModel.HighDbm;     // upper end
            double range = high - low;          // distance
            double height = _panViewModel.PanHeight;
            double step = CalculateDbmStepSize(range, height);
            int count = (int)(range / step);        // count (labels)
            double distance = height / (range / step);       // distance in pixels (I think this is more useful)

            double firstLabel = Math.Ceiling(low / step) * step;

            // handle edge case where the top label is past the pan's height
            if (firstLabel + ((count - 1) * step) > high) count--;

            if (gridHLines.Children.Count > count)
            {
                int extra = gridHLines.Children.Count - count;
                gridHLines.Children.RemoveRange(count, extra);
            }
            if (gridHLines.Children.Count < count)
            {
                int missing = count - gridHLines.Children.Count;
                for (int i = 0; i < missing; i++)
                {
                    HorizontalGridLine hgl = new HorizontalGridLine();
                    hgl.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                    gridHLines.Children.Add(hgl);
                }
            }

            for (int i = 0; i < count; i++)
            {
                HorizontalGridLine hgl = (HorizontalGridLine)gridHLines.Children[i];
                double label = (int)(firstLabel + (i * step));                    
                double top = (int)(height - ((label - low) / _panViewModel.PixelDeltaDbm));
                hgl.Margin = new Thickness(0, top, 0, 0);
            }
        }
        #endregion

        #region Panadapter Dynamic Menu .......................................

        /// <summary>
        /// Created on first use and then reused. It hides all drop-down menus 4 s after the pointer
        /// leaves one, unless the pointer re-enters first.
        /// </summary>
        private DispatcherTimer menu_timer;

        private void ResetMenuTimer_Private()
        {
            if (this.menu_timer == null)
            {
                this.menu_timer = new DispatcherTimer();
                this.menu_timer.Interval = new TimeSpan(0, 0, 4);
                this.menu_timer.Tick += new EventHandler(menu_timer_Tick);
            }

            this.menu_timer.Start();
        }

        /// <summary>
        /// The timer is created and started on the UI thread; off that thread the call is queued.
        /// </summary>
        private void ResetMenuTimer()
        {
            if (this.Dispatcher.CheckAccess())
                ResetMenuTimer_Private();
            else
                this.Dispatcher.BeginInvoke(new Action(() => { ResetMenuTimer_Private(); }));
        }

        private void StopMenuTimer()
        {
            if (this.menu_timer == null) return;

            if (this.Dispatcher.CheckAccess())
                this.menu_timer.Stop();
            else
                this.Dispatcher.BeginInvoke(new Action(() => { menu_timer.Stop(); }));
        }

        /// <summary>
        /// Stopping first makes each start give a single hide.
        /// </summary>
        private void menu_timer_Tick(object sender, EventArgs e)
        {
            this.menu_timer.Stop();

            if (this.Dispatcher.CheckAccess())
                HideAllMenus();
            else
                this.Dispatcher.BeginInvoke(new Action(() => { HideAllMenus(); }));
        }

        /// <summary>
        /// Unchecks the five menu checkboxes together.
        /// </summary>
        private void HideAllMenus()
        {
            // handle other menu's here

            chkboxBand.IsChecked = false;
            chkboxRXTX.IsChecked = false;
            chkboxAnt.IsChecked = false;
            chkboxDisplay.IsChecked = false;
            chkboxDax.IsChecked = false;
        }

        /// <summary>
        /// IsChecked is bool?, so a null (indeterminate) state does not count as off.
        /// </summary>
        private bool AreAllMenusOff()
        {
            // handle other menu's here

            if (chkboxBand.IsChecked == false &&
                chkboxRXTX.IsChecked == false &&
                chkboxAnt.IsChecked == false &&
                chkboxDisplay.IsChecked == false &&
                chkboxDax.IsChecked == false) return true;

            return false;
        }

        /// <summary>
        /// The five menu checkboxes behave like radio buttons. Checking one unchecks the other four
        /// and shows its panel. Unchecking hides the panel and stops the timer once every menu is
        /// off.
        /// </summary>
        private void chkboxBand_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // close others
            if (chkboxBand.IsChecked == true)
            {
                // handle other menu's here

                chkboxRXTX.IsChecked = false;
                chkboxAnt.IsChecked = false;
                chkboxDisplay.IsChecked = false;
                chkboxDax.IsChecked = false;

                this.gridBandPanel.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.gridBandPanel.Visibility = System.Windows.Visibility.Hidden;
                if (AreAllMenusOff()) StopMenuTimer();
            }
        }

        /// <summary>
        /// Same exclusive-menu pattern for the RX/TX panel.
        /// </summary>
        private void chkboxRXTX_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // close others
            if (chkboxRXTX.IsChecked == true)
            {
                // handle other menu's here

                chkboxBand.IsChecked = false;
                chkboxAnt.IsChecked = false;
                chkboxDisplay.IsChecked = false;
                chkboxDax.IsChecked = false;

                this.gridRXTXPanel.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.gridRXTXPanel.Visibility = System.Windows.Visibility.Hidden;
                if (AreAllMenusOff()) StopMenuTimer();
            }
        }

        /// <summary>
        /// Same exclusive-menu pattern for the antenna panel.
        /// </summary>
        private void chkboxAnt_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // close others
            if (chkboxAnt.IsChecked == true)
            {
                // handle other menu's here

                chkboxBand.IsChecked = false;
                chkboxRXTX.IsChecked = false;
                chkboxDisplay.IsChecked = false;
                chkboxDax.IsChecked = false;

                this.gridAntennaPanel.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.gridAntennaPanel.Visibility = System.Windows.Visibility.Hidden;
                if (AreAllMenusOff()) StopMenuTimer();
            }
        }

        /// <summary>
        /// Same exclusive-menu pattern for the display panel.
        /// </summary>
        private void chkboxDisplay_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // close others
            if (chkboxDisplay.IsChecked == true)
            {
                // handle other menu's here

                chkboxBand.IsChecked = false;
                chkboxRXTX.IsChecked = false;
                chkboxAnt.IsChecked = false;
                chkboxDax.IsChecked = false;

                this.gridDisplayPanel.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.gridDisplayPanel.Visibility = System.Windows.Visibility.Hidden;
                if (AreAllMenusOff()) StopMenuTimer();
            }
        }

        /// <summary>
        /// Same exclusive-menu pattern for the DAX panel.
        /// </summary>
        private void chkboxDax_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // close others
            if (chkboxDax.IsChecked == true)
            {
                // handle other menu's here

                chkboxBand.IsChecked = false;
                chkboxRXTX.IsChecked = false;
                chkboxAnt.IsChecked = false;
                chkboxDisplay.IsChecked = false;

                this.gridDAXPanel.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.gridDAXPanel.Visibility = System.Windows.Visibility.Hidden;
                if (AreAllMenusOff()) StopMenuTimer();
            }
        }

        /// <summary>
        /// Pointer over a menu keeps it open.
        /// </summary>
        private void chkboxMenu_MouseEnter(object sender, MouseEventArgs e)
        {
            StopMenuTimer();
        }

        /// <summary>
        /// Leaving a menu starts the 4 s countdown to hide all menus.
        /// </summary>
        private void chkboxMenu_MouseLeave(object sender, MouseEventArgs e)
        {
            ResetMenuTimer();
        }

        #endregion

        #region Off Screen Slice Indicators .................................

        /// <summary>
        /// Moves visible left off-screen indicators horizontally: left margin 65 when the checkbox
        /// is unchecked, 5 when it is checked (or null). The vertical stack is then recomputed.
        /// </summary>
        private void chkboxClosePanMenu_Click(object sender, RoutedEventArgs e)
        {
            foreach (SliceOffScreenView control in gridSliceOffScreen.Children)
            {
                if (control.IsVisible && control.VisualState == SliceVisualState.OffScreenLeft)
                {
                    Thickness t = control.OffScreenIndicatorLeft.Margin;

                    if (chkboxClosePanMenu.IsChecked == false)
                    {
                        control.OffScreenIndicatorLeft.Margin = new Thickness(65, t.Top, t.Right, t.Bottom);
                    }
                    else
                    {
                        control.OffScreenIndicatorLeft.Margin = new Thickness(5, t.Top, t.Right, t.Bottom);
                    }
                }
            }

            _updateOffScreenMarginsLeft();
        }
        #endregion
    }
}
