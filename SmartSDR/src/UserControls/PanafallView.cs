/*
 * Draws and drives one panadapter and waterfall pair. It turns view model property changes into
 * axis labels, grid lines, slice flags, TNF markers and spot overlays, and it turns mouse drags
 * into tuning, panning, zooming, dBm reference moves and waterfall scrolling. The constructor
 * stores the view models and calls Init, which subscribes to the spot, TNF, slice and
 * property-change events, wires the mouse handlers and starts a background thread that scrolls a
 * paused waterfall. Each left-button-down handler sets _dragMode, and each move handler acts only
 * for its own mode until a button-up resets it. Close unhooks the events, saves the tile layout
 * for this stream ID and wakes the scroll thread so it can exit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Diagnostics;
using Flex.Smoothlake.FlexLib;
using SmartSDR.ViewModels;
using SmartSDR.Utils.Wpf;
using SmartSDR.Views;
using Infragistics.Windows.Tiles;



using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenuEventArgs = System.Windows.Controls.ContextMenuEventArgs;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragEventArgs = System.Windows.DragEventArgs;
using Grid = System.Windows.Controls.Grid;
using ListView = System.Windows.Controls.ListView;
using MessageBoxButton = System.Windows.MessageBoxButton;


using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using Slider = System.Windows.Controls.Slider;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;



namespace SmartSDR.UserControls
{
    public partial class PanafallView : UserControl
    {
        #region Properties

        /// <summary>
        /// Radio view model taken from the main view model. It is used for model capabilities and
        /// TNF requests, and it is handed to every slice flag and TNF view built here.
        /// </summary>
        private RadioViewModel _rvm;

        public MainViewModel MainViewModel { get { return _mainViewModel; } }

        private MainViewModel _mainViewModel;

        public PanafallViewModel PanViewModel { get { return _panViewModel; } }

        /// <summary>
        /// Set only by MovePanToPopoutWindow. Close and MovePanToMainWindow close this window.
        /// </summary>
        private PopOutWindowPan _popOutWindow;

        /// <summary>
        /// Found lazily by walking up from the enclosing tiles control the first time a slice
        /// change or popout needs the main window, then reused.
        /// </summary>
        private MainWindow _mainWindow;

        /// <summary>
        /// Each TNF view model gets one flag and one view. Both lists are locked on every access in
        /// this class because they are also walked while views are closed.
        /// </summary>
        private List<TNFFlag> _tnfFlagList = new List<TNFFlag>();
        private List<TNFView> _tnfViewList = new List<TNFView>();

        /// <summary>
        /// Set by the left-button-down handlers and checked by each MouseMove handler. A drag that
        /// starts on one element keeps its meaning while that element holds mouse capture.
        /// </summary>
        private enum DragMode
        {
            None,
            TuneSlice,
            FreqPan,
            FreqZoom,
            StrengthRefMove,
            StrengthRefZoom,
            FallScroll
        }

        private PanafallViewModel _panViewModel;

        /// <summary>
        /// Last pointer position in control coordinates during a drag. Each move handler computes
        /// its delta from this value and then overwrites it, so movement accumulates step by step.
        /// Button-up puts both values back to NaN.
        /// </summary>
        private double _mouseX = Double.NaN;
        private double _mouseY = Double.NaN;
        /// <summary>
        /// Snapshot taken when a drag on the frequency axis starts. The zoom is computed from the
        /// total offset against these fixed values instead of being compounded on every mouse move.
        /// </summary>
        private double _freqZoomXBasis = Double.NaN;
        private double _freqZoomBandwidthBasis = Double.NaN;
        private double _freqZoomCenterFreqBasis = Double.NaN;

        /// <summary>
        /// Last pointer Y in waterfall-axis coordinates. The scroll thread also reads it to decide
        /// how fast to scroll.
        /// </summary>
        private double _fallPauseYBasis = Double.NaN;
        /// <summary>
        /// Running timecode that the drag moves from. It may run past NewestFallTimecode, because
        /// only the value sent to the view model is capped.
        /// </summary>
        private uint _fallPauseTimecodeBasis = 0;
        /// <summary>
        /// Wakes the FallScroll thread. It is set when the pointer enters an edge zone, and Close
        /// sets it so a thread blocked in WaitOne can see _closing.
        /// </summary>
        AutoResetEvent _semFallScroll = new AutoResetEvent(false);
        /// <summary>
        /// Copied from the panadapter at construction. It selects which saved layout slot is loaded
        /// on Loaded and written on Close.
        /// </summary>
        private uint _streamID;
        /// <summary>
        /// Static, so the count is shared by every instance created in the process.
        /// </summary>
        private static int pan_count = 0;

        private DragMode _dragMode;
        /// <summary>
        /// Both flags are written by UI-thread mouse handlers and read by the scroll thread without
        /// a lock.
        /// </summary>
        private bool _fallScroll;
        private bool _fallScrollUp;

        #endregion

        #region Constructor / Init

        /// <summary>
        /// Fields must be assigned before Init runs, because Init reads _rvm and _panViewModel.
        /// _streamID stays 0 when there is no panadapter, and no layout slot matches 0.
        /// </summary>
        public PanafallView(MainViewModel mainViewModel, PanafallViewModel pvm)
        {
            InitializeComponent();

            _mainViewModel = mainViewModel;
            _rvm = _mainViewModel.RadioViewModel;

            _panViewModel = pvm;

            if (pvm.Panadapter != null)
            {
                _streamID = pvm.Panadapter.StreamID;
            }

            Init();

            InitPanFillColorPickerCaptions();
        }

        /// <summary>
        /// Sets the two caption texts shown inside the pan fill color picker.
        /// </summary>
        private void InitPanFillColorPickerCaptions()
        {
            // set caption headings for our color picker.
            this.PanFillColorPicker.CurrentColorCaption = "Fill Color:";
            this.PanFillColorPicker.CurrentPaletteCaption = "Color Palette:";
        }

        private void TNFManager_TNFViewModelAdded(TNFViewModel tvm)
        {
            this.AddTNFView(tvm);
        }

        /// <summary>
        /// Matches the TNF by view model reference. The grid child is removed through a queued
        /// dispatcher call, while the view is closed and dropped from the list at once, so the
        /// element can stay visible until the dispatcher runs.
        /// </summary>
        private void TNFManager_TNFViewModelRemoved(TNFViewModel tvm)
        {
            // Remove TNFView
            lock (_tnfViewList)
            {
                TNFView tnf_view = _tnfViewList.FirstOrDefault(x => x.TNFViewModel == tvm);

                if (tnf_view != null)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        gridTNF.Children.Remove(tnf_view);
                    }));

                    tnf_view.Close(true);

                    _tnfViewList.Remove(tnf_view);
                }
            }

            // Remove TNFFlag
            lock (_tnfFlagList)
            {
                TNFFlag tnf_flag = _tnfFlagList.FirstOrDefault(x => x.TNFViewModel == tvm);

                if (tnf_flag != null)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        gridTNF.Children.Remove(tnf_flag);
                    }));

                    tnf_flag.Close();

                    _tnfFlagList.Remove(tnf_flag);
                }
            }
        }

        /// <summary>
        /// Ignores slices that belong to other panadapters. After adding the views it re-runs flag
        /// placement and restacks the off-screen indicators, because a new slice can change both.
        /// </summary>
        private void SliceManager_SliceViewModelAdded(SliceViewModel svm)
        {
            if (_panViewModel == null) return;

            if (svm.Slice.Panadapter == _panViewModel.Panadapter)
            {
                AddSliceView(svm);
                OptimizeSliceFlags();
                UpdateOffScreenIndicatorPositions();
            }
        }

        /// <summary>
        /// The Slice null check guards slices already torn down. The relayout is queued on the
        /// dispatcher so it runs after the removal has settled.
        /// </summary>
        private void SliceManager_SliceViewModelRemoved(SliceViewModel svm)
        {
            if (_panViewModel == null) return;

            if (svm.Slice != null && svm.Slice.Panadapter == _panViewModel.Panadapter)
            {
                RemoveSliceView(svm);

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    OptimizeSliceFlags();
                    UpdateOffScreenIndicatorPositions();
                }));
            }
        }

        /// <summary>
        /// Returns before wiring anything when there is no radio view model. In that case the
        /// control shows but does not react to the mouse or to property changes.
        /// </summary>
        private void Init()
        {
            if (_rvm == null) return;

            // Band buttons for bands the radio model lacks are disabled and their captions
            // cleared, which leaves an empty, inert button.
            if (!ModelInfo.GetModelInfoForModel(_rvm.Model).Has4Meters)
            {
                chkBand4.IsEnabled = false;
                chkBand4.Content = "";
            }

            if (!ModelInfo.GetModelInfoForModel(_rvm.Model).Has2Meters)
            {
                chkBand2.IsEnabled = false;
                chkBand2.Content = "";
            }


            if (_panViewModel != null)
            {
                // The handlers are subscribed before the existing spots are added. Spots that
                // already exist get views from the loop, and later spots arrive through the
                // events.
                _panViewModel.PanSpotManager.SpotVMAdded += PanSpotManger_SpotVMAdded;
                _panViewModel.PanSpotManager.SpotVMRemoved += PanSpotManger_SpotVMRemoved;
                _panViewModel.PanSpotManager.CollapsedSpotVMAdded += PanSpotManager_CollapsedSpotVmAdded;
                _panViewModel.PanSpotManager.CollapsedSpotVMRemoved += PanSpotManager_CollapsedSpotVmRemoved;

                foreach (var svm in _panViewModel.PanSpotManager.GetSpotsForPanadapterList())
                {
                    AddSpotView(svm);
                }
            }

            // Listen to some XVTR view model property changes
            _mainViewModel.PropertyChanged += MainViewModel_PropertyChanged;

            // The same pattern as spots: subscribe, then add the TNFs that already exist.
            // AddTNFView skips duplicates, so overlap between the two paths is harmless.
            _mainViewModel.TNFManager.TNFViewModelAdded += TNFManager_TNFViewModelAdded;
            _mainViewModel.TNFManager.TNFViewModelRemoved += TNFManager_TNFViewModelRemoved;

            // Add all current TNFs
            foreach (var tvm in _mainViewModel.TNFManager.GetTNFViewModelList())
            {
                AddTNFView(tvm);
            }

			_mainViewModel.SliceManager.SliceViewModelAdded += SliceManager_SliceViewModelAdded;
			_mainViewModel.SliceManager.SliceViewModelRemoved += SliceManager_SliceViewModelRemoved;

            // Listen for property changes in our view model
            _panViewModel.PropertyChanged += PanadapterViewModel_PropertyChanged;

            // XAML bindings in this control resolve against the panafall view model from here on.
            DataContext = _panViewModel;

            tilePanadapter.SizeChanged += tilePanadapter_SizeChanged;
            tileWaterfall.SizeChanged += tileWaterfall_SizeChanged;

            btnStretchUp.Click += btnStretchUp_Click;
            btnStretchDown.Click += btnStretchDown_Click;
            // Both images share the left-down, left-up, right-down and move handlers, so
            // click-tune and drag-pan work on either image. Enter and leave differ so that each
            // image shows its own set of click guides.
            PanadapterImage.MouseLeftButtonDown += PanadapterImage_MouseLeftButtonDown;
            PanadapterImage.MouseEnter += PanadapterImage_MouseEnter;
            PanadapterImage.MouseLeave += PanadapterImage_MouseLeave;
            PanadapterImage.MouseLeftButtonUp += PanadapterImage_MouseLeftButtonUp;
            PanadapterImage.MouseRightButtonDown += PanadapterImage_MouseRightButtonDown;
            PanadapterImage.MouseMove += PanadapterImage_MouseMove;

            WaterfallImage.MouseLeftButtonDown += PanadapterImage_MouseLeftButtonDown;
            WaterfallImage.MouseEnter += WaterfallImage_MouseEnter;
            WaterfallImage.MouseLeave += WaterfallImage_MouseLeave;
            WaterfallImage.MouseLeftButtonUp += PanadapterImage_MouseLeftButtonUp;
            WaterfallImage.MouseRightButtonDown += PanadapterImage_MouseRightButtonDown;
            WaterfallImage.MouseMove += PanadapterImage_MouseMove;

            // Each axis strip has its own down and move handlers. The two level and frequency
            // strips reuse the image left-up handler to release capture and clear the drag state.
            gridVText.MouseLeftButtonDown += gridVText_MouseLeftButtonDown;
            gridVText.MouseLeftButtonUp += PanadapterImage_MouseLeftButtonUp;
            gridVText.MouseMove += gridVText_MouseMove;

            gridHText.MouseLeftButtonDown += gridHText_MouseLeftButtonDown;
            gridHText.MouseLeftButtonUp += PanadapterImage_MouseLeftButtonUp;
            gridHText.MouseMove += gridHText_MouseMove;
            gridHText.MouseEnter += GridHText_MouseEnter;

            gridFallVText.MouseLeftButtonDown += gridFallVText_MouseLeftButtonDown;
            gridFallVText.MouseLeftButtonUp += gridFallVText_MouseLeftButtonUp;
            gridFallVText.MouseMove += gridFallVText_MouseMove;

            // Layout restore and RF gain markers wait for Loaded, because the tile controller and
            // the slider template must exist first.
            Loaded += PanadapterView_Loaded;

            // Seeds the transverter names once. MainViewModel_PropertyChanged keeps them in sync
            // afterwards.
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

            // Start the FallScroll thread
            var t = new Thread(FallScroll) { Name = "Waterfall Scroll Thread", IsBackground = true, Priority = ThreadPriority.Normal };
            // The thread is a background thread, so it does not keep the process alive. It spends
            // most of its time blocked on _semFallScroll.
            t.Start();

            // Only text boxes and combo boxes present in the visual tree at this moment get the
            // focus-hold handlers. Controls added later are not hooked.
            foreach (var item in this.FindChildObjects<TextBox>())
            {
                item.GotFocus += TextBox_GotFocus;
                item.LostFocus += TextBox_LostFocus;
            }

            foreach (var cbx in this.FindChildObjects<ComboBox>())
            {
                cbx.DropDownOpened += new EventHandler(ComboBox_DropDownOpened);
                cbx.DropDownClosed += new EventHandler(ComboBox_DropDownClosed);
            }

            PanFillColorPicker.DropDownOpened += new EventHandler(ComboBox_DropDownOpened);
            PanFillColorPicker.DropDownClosed += new EventHandler(ComboBox_DropDownClosed);

            this.ContextMenuOpening += PanadapterView_ContextMenuOpening;
            this.ContextMenuClosing += PanadapterView_ContextMenuClosing;

            // easter egg
            if (pan_count++ == 29)
            {
                // Reached only on the thirtieth PanafallView constructed in the process, because
                // pan_count is static and post-incremented. A message box is then queued when the
                // current month and day match fixed values.
                DateTime today = DateTime.Now;

                if (today.Month == 8)
                {
                    if (today.Day == 25)
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var message = "68 61 70 70 79 20 62\n" +
                                          "69 72 74 68 64 61 79\n" +
                                          "20 74 6F 20 79 6F 75";

                            MessageBox.Show(message, "Important Message", MessageBoxButton.OK, MessageBoxImage.Information);
                        }));
                    }
                }
            }
        }

        #endregion

        #region Slice Blanking
		/// <summary>
		/// Sets the blanking flag on the view model of every slice flag shown in this pan. The list
		/// lock keeps a slice being added or removed at the same time from breaking the
		/// enumeration.
		/// </summary>
		public void BlankSMeterForSlices()
		{
			lock (_sliceFlagViewList)
			{
				_sliceFlagViewList.ForEach(x => x.SliceViewModel.IsSMeterBlanked = true);
			}
		}

		public void UnblankSMeterForSlices()
		{
			lock (_sliceFlagViewList)
			{
				_sliceFlagViewList.ForEach(x => x.SliceViewModel.IsSMeterBlanked = false);
			}
		}
        #endregion

        #region Spot Management
		/// <summary>
		/// Forwards spot events from this pan's spot manager into gridSpots.
		/// </summary>
		private void PanSpotManger_SpotVMAdded(object sender, SpotVMEventArgs e)
		{
			AddSpotView(e.SpotVM);
		}

		/// <summary>
		/// The view model is stored as the DataContext, and the removal handler later matches on
		/// that reference.
		/// </summary>
		private void AddSpotView(SpotViewModel spotVM)
		{
			var spotView = new SpotView() { DataContext = spotVM };
			gridSpots.Children.Add(spotView);
		}
		/// <summary>
		/// Finds the spot view by DataContext reference. Grid removal of an element that is not a
		/// child does nothing.
		/// </summary>
		private void PanSpotManger_SpotVMRemoved(object sender, SpotVMEventArgs e)
		{
			SpotView spotView = gridSpots.Children.OfType<SpotView>().FirstOrDefault(x => (SpotViewModel)x.DataContext == e.SpotVM);
			gridSpots.Children.Remove(spotView);
		}

        private void PanSpotManager_CollapsedSpotVmAdded(object sender, CollapsedSpotVMEventArgs e)
        {
            AddCollapsedSpotView(e.CollapsedSpotVM);
        }

        private void PanSpotManager_CollapsedSpotVmRemoved(object sender, CollapsedSpotVMEventArgs e)
        {
            // Same DataContext lookup as for plain spots, with an explicit null guard before
            // removal.
            CollapsedSpotView collapsedSpotView = gridSpots.Children.OfType<CollapsedSpotView>().FirstOrDefault(x => (CollapsedSpotViewModel)x.DataContext == e.CollapsedSpotVM);
            if (collapsedSpotView != null) gridSpots.Children.Remove(collapsedSpotView); 
        }

        private void AddCollapsedSpotView(CollapsedSpotViewModel collapsedSpotVM)
        {
            var collapsedSpotView = new CollapsedSpotView(_mainViewModel) { DataContext = collapsedSpotVM };
            gridSpots.Children.Add(collapsedSpotView);
        }
        #endregion

        /// <summary>
        /// The pan-mouse guides are the label and the two lines that follow a pointer over the
        /// panadapter image. The cross cursor marks the click-tune area.
        /// </summary>
        private void ShowClickGuidesFromPanMouse()
		{
			 txtClickTuneGuide.Visibility = Visibility.Visible;
            lineClickTunePanFromPanMouse.Visibility = Visibility.Visible;
            lineClickTuneFallFromPanMouse.Visibility = Visibility.Visible;

			Cursor = Cursors.Cross;
		}

		private void HideClickGuidesFromPanMouse()
		{
            txtClickTuneGuide.Visibility = Visibility.Hidden;
            lineClickTunePanFromPanMouse.Visibility = Visibility.Hidden;
            lineClickTuneFallFromPanMouse.Visibility = Visibility.Hidden;

			Cursor = Cursors.Arrow;
		}
        
        /// <summary>
        /// The waterfall keeps its own label and line pair, so the pan and waterfall guides are
        /// hidden independently.
        /// </summary>
        private void HideClickGuidesFromFallMouse()
        {
            txtClickTuneGuideFall.Visibility = Visibility.Hidden;
            lineClickTunePanFromFallMouse.Visibility = Visibility.Hidden;
            lineClickTuneFallFromFallMouse.Visibility = Visibility.Hidden;

            Cursor = Cursors.Arrow;
        }

        private void ShowClickGuidesFromFallMouse()
        {
            txtClickTuneGuideFall.Visibility = Visibility.Visible;
            lineClickTunePanFromFallMouse.Visibility = Visibility.Visible;
            lineClickTuneFallFromFallMouse.Visibility = Visibility.Visible;

            Cursor = Cursors.Cross;
        }

		/// <summary>
		/// Used when the pointer enters the transparent filter overlay. That overlay sits over the
		/// image, which raises the image MouseLeave and would otherwise leave the guides hidden.
		/// </summary>
		private void ShowClickGuideOnPanFromOtherUIElement()
		{
			if (_panViewModel != null && _panViewModel.IsClickGuideEnabled)
			{
				ShowClickGuidesFromPanMouse();
				ShowClickGuidesForAWhile();
			}
		}

		private void PanadapterImage_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (_panViewModel != null && _panViewModel.IsClickGuideEnabled) HideClickGuidesFromPanMouse();
		}

		private void PanadapterImage_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (_panViewModel != null && _panViewModel.IsClickGuideEnabled) ShowClickGuidesFromPanMouse();
		}

        private void WaterfallImage_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_panViewModel != null && _panViewModel.IsClickGuideEnabled) HideClickGuidesFromFallMouse();
        }

        private void WaterfallImage_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_panViewModel != null && _panViewModel.IsClickGuideEnabled) ShowClickGuidesFromFallMouse();
        }

		/// <summary>
		/// The filter widget takes its own clicks, so the tune guides are hidden while the pointer
		/// is over it.
		/// </summary>
		private void FilterWidget_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (_panViewModel != null && _panViewModel.IsClickGuideEnabled) HideClickGuidesFromPanMouse();
		}

		/// <summary>
		/// The X position is taken relative to the parent element and converted to MHz for the
		/// hover readout, which restarts the guide fade timer.
		/// </summary>
		private void Filter2_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (_panViewModel == null) return;

			var newFreqPos = e.GetPosition((IInputElement)this.Parent).X;

			if (_panViewModel.IsClickGuideEnabled)
			{
				var newFreqMhz = _panViewModel.PixelToFreq(newFreqPos);
				UpdateMouseHoverFreq(newFreqMhz);
				ShowClickGuidesForAWhile();
			}

		}
		private void Filter2_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			ShowClickGuideOnPanFromOtherUIElement();
		}

		private void Filter2_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			HideClickGuidesFromPanMouse();
		}

		/// <summary>
		/// Written by UI handlers and read by the timer-thread fade loop. 100 steps of 0.01 opacity
		/// with 5 ms sleeps take at least 500 ms, after a 3000 ms hold.
		/// </summary>
		private bool _cancelInProgressFadeOut = false;
		private const int SHOW_CLICK_GUIDE_CONTROLS_DURATION_MS = 3000;
		private const double CLICK_GUIDE_FADE_OUT_TIME = 0.5; // seconds
		private const int CLICK_GUIDE_FADE_STEP_MS = 5; // Thread.Sleep time in milliseconds
		Timer _clickGuideControlsStartFadeOutTimer;

		/// <summary>
		/// Each call restarts the one-shot timer (a period of -1 means no repeat), so guides stay
		/// at full opacity while the pointer keeps moving. It also sets the cancel flag, which
		/// makes a running fade restore opacity 1 and stop.
		/// </summary>
		private void ShowClickGuidesForAWhile()
		{
			if (_panViewModel == null) return;

			// Raised before opacity is reset, so a fade loop already running on the timer thread
			// sees the cancel on its next step.
			_cancelInProgressFadeOut = true;

			// Show the click guides for 3 seconds then fade them out...
			_panViewModel.ClickGuideOpacity = 1;

			if (_clickGuideControlsStartFadeOutTimer == null)
			{
				_clickGuideControlsStartFadeOutTimer = new Timer(new TimerCallback(FadeOutClickGuideControls), null, SHOW_CLICK_GUIDE_CONTROLS_DURATION_MS, -1);
			}
			else
			{
				_clickGuideControlsStartFadeOutTimer.Change(SHOW_CLICK_GUIDE_CONTROLS_DURATION_MS, -1);
			}
		}

		/// <summary>
		/// Number of fade steps. Each step subtracts 1/steps of opacity.
		/// </summary>
		int steps = 100;

		/// <summary>
		/// Runs on a thread-pool timer thread, not the UI thread, and changes opacity only through
		/// the view model. The loop ends early once opacity reaches 0 or less, and the step count
		/// bounds it even if rounding leaves a small residue.
		/// </summary>
		private void FadeOutClickGuideControls(object obj)
		{
			var pvm = _panViewModel;
			if (pvm == null) return;

			// Clears any cancel left over from earlier show calls, so only a show that happens
			// during this fade interrupts it.
			_cancelInProgressFadeOut = false;

			for (int i = 0; i < steps && pvm.ClickGuideOpacity > 0; i++)
			{
				if (_cancelInProgressFadeOut)
				{
					pvm.ClickGuideOpacity = 1;
					return;
				}

				pvm.ClickGuideOpacity -= 1d / steps;
				Thread.Sleep(CLICK_GUIDE_FADE_STEP_MS);
			}

		}

		#region Focus Management

		/// <summary>
		/// Hold(true) and Hold(false) are paired: true while a text box has focus or a drop-down is
		/// open, false when that ends.
		/// </summary>
		private void TextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			_mainViewModel.FocusHelper.Hold(true);
		}

		private void TextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			_mainViewModel.FocusHelper.Hold(false);
		}

		private void ComboBox_DropDownOpened(object sender, EventArgs e)
		{
			_mainViewModel.FocusHelper.Hold(true);
		}

		private void ComboBox_DropDownClosed(object sender, EventArgs e)
		{
			_mainViewModel.FocusHelper.Hold(false);
		}

		/// <summary>
		/// Holds only when the element under the pointer has its own context menu. Closing always
		/// releases, even for an opening that did not hold.
		/// </summary>
		private void PanadapterView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			var c = e.OriginalSource as FrameworkElement;
			if (c == null) return;
			if (c.ContextMenu == null) return;
			_mainViewModel.FocusHelper.Hold(true);
		}

		private void PanadapterView_ContextMenuClosing(object sender, ContextMenuEventArgs e)
		{
			_mainViewModel.FocusHelper.Hold(false);
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Filters for the seventeen transverter name properties and marshals the copy onto the UI
		/// thread. The event can be raised off the UI thread, and the pan view model properties
		/// feed bindings.
		/// </summary>
		private void MainViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "Xvtr1Name":
				case "Xvtr2Name":
				case "Xvtr3Name":
				case "Xvtr4Name":
				case "Xvtr5Name":
				case "Xvtr6Name":
				case "Xvtr7Name":
				case "Xvtr8Name":
				case "Xvtr9Name":
				case "Xvtr10Name":
				case "Xvtr11Name":
				case "Xvtr12Name":
				case "Xvtr13Name":
				case "Xvtr14Name":
				case "Xvtr15Name":
                case "Xvtr16Name":
                case "Xvtr17Name":
					this.Dispatcher.BeginInvoke(new Action(() =>
					{
						MainViewModel_PropertyChanged(e.PropertyName);
					}));
					break;
			}
		}

		/// <summary>
		/// Copies one named transverter name from the main view model into the pan view model.
		/// Other names fall through the switch.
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
        /// Raises the top of the dBm scale by 10, clamped to MaxDbm. Example: HighDbm -40 with
        /// MaxDbm -35 gives -30, which is at least -35, so HighDbm becomes -35.
        /// </summary>
        private void btnStretchUp_Click(object sender, RoutedEventArgs e)
        {
            if (_panViewModel == null)
                return;


            if (_panViewModel.HighDbm + 10 >= _panViewModel.MaxDbm)
            {
                _panViewModel.HighDbm = _panViewModel.MaxDbm;
                return;
            }

            _panViewModel.HighDbm += 10;
        }

        /// <summary>
        /// Lowers the top by 10 but keeps it at least 10 dB above LowDbm. Example: LowDbm -130 and
        /// HighDbm -110 give -120, which is no more than -120, so HighDbm is set to -120.
        /// </summary>
        private void btnStretchDown_Click(object sender, RoutedEventArgs e)
        {
            if (_panViewModel == null)
                return;

            if (_panViewModel.HighDbm - 10 <= _panViewModel.LowDbm + 10)
            {
                _panViewModel.HighDbm = _panViewModel.LowDbm + 10;
                return;
            }

            _panViewModel.HighDbm -= 10;
        }

        /// <summary>
        /// Halves or doubles the span. Any limits on Bandwidth are applied by the view model
        /// setter.
        /// </summary>
        private void btnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            if (_panViewModel != null)
                _panViewModel.Bandwidth *= 0.5;
        }

        private void btnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            if (_panViewModel != null)
                _panViewModel.Bandwidth *= 2;
        }

        #endregion

        /// <summary>
        /// The handler is removed first, so a later Loaded (such as after moving between windows)
        /// does not reload the saved layout over the current one.
        /// </summary>
        private void PanadapterView_Loaded(object sender, RoutedEventArgs e)
        {
            // Unhook the event listener...
            Loaded -= PanadapterView_Loaded;

            if (!this.markers_done)
                UpdateRFGainMarkers();

            // Each of eight stream IDs has its own saved layout slot. An empty string means
            // nothing was saved, and other IDs load nothing.
            switch (_streamID)
            {
                case 0x40000000:
                    if (Properties.Settings.Default.PanSize0 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize0);
                    break;
                case 0x40000001:
                    if (Properties.Settings.Default.PanSize1 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize1);
                    break;
                case 0x40000002:
                    if (Properties.Settings.Default.PanSize2 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize2);
                    break;
                case 0x40000003:
                    if (Properties.Settings.Default.PanSize3 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize3);
                    break;
                case 0x40000004:
                    if (Properties.Settings.Default.PanSize4 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize4);
                    break;
                case 0x40000005:
                    if (Properties.Settings.Default.PanSize5 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize5);
                    break;
                case 0x40000006:
                    if (Properties.Settings.Default.PanSize6 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize6);
                    break;
                case 0x40000007:
                    if (Properties.Settings.Default.PanSize7 != "")
                        TilePanController.LoadLayout(Properties.Settings.Default.PanSize7);
                    break;
            }
        }

        /// <summary>
        /// _mouseX was recorded by the right-button-down that opened the context menu.
        /// </summary>
        private void newSlice_Here_Click(object sender, RoutedEventArgs e)
        {
            CreateNewSliceAtXPoint(_mouseX);
        }

        private void newTNF_Here_Click(object sender, RoutedEventArgs e)
        {
            CreateNewTNFAtXPoint(_mouseX);
        }

        /// <summary>
        /// Filters the property names this control reacts to and queues the work on the dispatcher,
        /// so layout code always runs on the UI thread.
        /// </summary>
        private void PanadapterViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Panadapter":
                case "CenterFreq":
                case "Bandwidth":
                case "LowDbm":
                case "HighDbm":
                case "PanFill":
                case "WNBUpdating":
                case "PanWidth":
                case "IsClickGuideEnabled":
                case "PanFillColor":
                case "PanHeight":
                case "RFGainMarkers":
                case "NBIndicatorVisibility":
                case "PreampVisibility":
                case "XvtrVisibility":
                case "WideVisibility":
                case "CheckFlags":
                    this.Dispatcher.BeginInvoke(new Action(() => PanadapterViewModel_PropertyChanged(e.PropertyName)));
                    break;
            }
        }

        /// <summary>
        /// Re-reads _panViewModel because Close may have cleared it between the queueing and this
        /// call. Frequency changes redo the frequency axis and flags, level changes redo the dBm
        /// axis, and size changes redo both.
        /// </summary>
        private void PanadapterViewModel_PropertyChanged(string propertyName)
        {
            if (_panViewModel == null) return;
            switch (propertyName)
            {
                case "Panadapter":
                    var pan = _panViewModel.Panadapter;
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
                    
                // The setting is pushed to every panafall through the manager. Turning guides off
                // also hides this pan's four guide lines.
                case "IsClickGuideEnabled":
					_mainViewModel.PanafallManager.UpdateAllClickTuneGuides(_panViewModel.IsClickGuideEnabled);
					if (_panViewModel.IsClickGuideEnabled == false)
					{
						HideAllClickTuneGuides();
					}
                    break;
                case "PanFill":
                    _mainViewModel.PanafallManager.UpdateAllPanFills(_panViewModel.PanFill);
                    break;
                case "PanFillColor":
                    _mainViewModel.PanafallManager.UpdateAllPanFillColors(_panViewModel.PanFillColor);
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
            }
        }

		/// <summary>
		/// Hides only the guide lines. The frequency labels follow the image enter and leave
		/// handlers.
		/// </summary>
		private void HideAllClickTuneGuides()
		{
			lineClickTuneFallFromFallMouse.Visibility = Visibility.Hidden;
			lineClickTuneFallFromPanMouse.Visibility = Visibility.Hidden;
			lineClickTunePanFromFallMouse.Visibility = Visibility.Hidden;
			lineClickTunePanFromPanMouse.Visibility = Visibility.Hidden;
		}

        /// <summary>
        /// Rebuilds both axes from the current view model values.
        /// </summary>
        public void UpdateGridLinesText()
        {
            UpdateHText();
            UpdateVLines();

            UpdateVText();
            UpdateHLines();
        }

        /// <summary>
        /// Freezes the waterfall: when live, the pause point starts at the newest row. Otherwise
        /// dragging continues from the paused position. Capture keeps move events coming while the
        /// pointer is outside the strip.
        /// </summary>
        private void gridFallVText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_panViewModel == null)
                return;

            var xyCoord = e.GetPosition(this);
            _mouseY = xyCoord.Y;

            _fallPauseYBasis = e.GetPosition(gridFallVText).Y;

            if (_panViewModel.FallIsLive)
            {
                _fallPauseTimecodeBasis = _panViewModel.NewestFallTimecode;
                _panViewModel.FallPauseTimecode = _panViewModel.NewestFallTimecode;
            }
            else
                _fallPauseTimecodeBasis = _panViewModel.FallPauseTimecode;

            _dragMode = DragMode.FallScroll;
            _panViewModel.FallIsLive = false;
            Mouse.Capture(gridFallVText);
            e.Handled = true;
        }

        /// <summary>
        /// Clearing _fallScroll ends the scroll thread's inner loop. The waterfall stays paused
        /// until btnLive_Click sets it live.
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
        /// Outside the edge zones, each pixel of vertical movement moves the paused timecode by
        /// one. Example: basis 1000 and a 7 px move down give 1007. The basis keeps 1007, while the
        /// view model gets min(1007, NewestFallTimecode).
        /// </summary>
        private void gridFallVText_MouseMove(object sender, MouseEventArgs e)
        {
            if (_panViewModel == null)
                return;

            if (_mouseY == Double.NaN)
                return;

            if (e.LeftButton != MouseButtonState.Pressed) return;

            if (_dragMode != DragMode.FallScroll) return;

            var xyCoord = e.GetPosition(gridFallVText);
            var currPos = xyCoord.Y;
            var diff = currPos - _fallPauseYBasis;
            _fallPauseYBasis = currPos;

            // Inside an edge zone the thread does the scrolling, so the direct pixel update is
            // skipped to avoid moving the timecode twice.
            _fallScroll = ShouldScrollFall(currPos);
            if (_fallScroll) _semFallScroll.Set();

            if (_fallScroll)
                return;

            if (diff == 0)
                return;

            // The pixel delta is truncated toward zero. Example: a 2.7 px move advances the
            // timecode by 2, and the 0.7 is dropped because _fallPauseYBasis already took the full
            // position.
            var dlt = (int)diff;
            var tmp = (int)_fallPauseTimecodeBasis + (int)dlt;
            _fallPauseTimecodeBasis = (uint)tmp;

            if (tmp > _panViewModel.NewestFallTimecode)
                tmp = (int)_panViewModel.NewestFallTimecode;

            _panViewModel.FallPauseTimecode = (uint)tmp;
        }

        /// <summary>
        /// Above the strip (Y &lt; 0) scrolls up, and Y more than 20 px below the top of the bottom
        /// margin scrolls down. It also refreshes _fallVTextHeight, which the scroll thread uses to
        /// measure how far past the bottom the pointer is.
        /// </summary>
        private bool ShouldScrollFall(double Y)
        {
            var topEdge = 0d;
            _fallVTextHeight = gridFallVText.ActualHeight;
            var bottomEdge = gridFallVText.ActualHeight - 20;

            if (Y < topEdge)
            {
                _fallScrollUp = true;
                return true;
            }
            if (Y > bottomEdge)
            {
                _fallScrollUp = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fractional carry meant for speeds below one timecode per tick.
        /// </summary>
        private double _accum = 0;
        private double _fallVTextHeight = 0;

        /// <summary>
        /// Sleeps on the event until a drag enters an edge zone, then steps the pause timecode
        /// every 50 ms while _fallScroll stays set. The speed is 1 + X² × 74, where X is the
        /// distance past the edge divided by 50 and clamped to 0..1. Example: 25 px below the
        /// bottom gives X = 0.5 and 19.5, truncated to 19 per tick. 50 px above the top gives 75.
        /// Pointers inside the 20 px bottom band give X = 0 and a speed of 1.
        /// </summary>
        private void FallScroll()
        {
            while (!_closing)
            {
                _semFallScroll.WaitOne();
                while (_fallScroll)
                {
                    // The view model is read into a local because Close can null the field from
                    // the UI thread. The thread ends outright once it is gone.
                    var pvm = _panViewModel;
                    if (pvm == null)
                        return;

                    var mouseY = _fallPauseYBasis;
                    var maxDelta = 1.0;
                    var minDelta = 75d;
                    var step = 50;

                    if (mouseY != Double.NaN)
                    {
                        var X = 0d;

                        if (_fallScrollUp)
                        {
                            X = (-mouseY / step);
                        }
                        else
                        {
                            X = (mouseY - _fallVTextHeight) / step;
                        }

                        if (X > 1) X = 1;
                        if (X < 0) X = 0;

                        var delta = maxDelta + Math.Pow(X, 2) * (minDelta - maxDelta);

                        if (delta < 1)
                        {
                            _accum += delta;
                            delta = _accum;
                            _accum -= (int)delta;
                        }
                        else
                        {
                            _accum = 0;
                        }

                        if (_fallScrollUp)
                        {
                            delta *= -1;
                        }

                        // The delta is added as int and the result wrapped to uint. The drag basis
                        // is updated too, so a manual move after scrolling continues from here.
                        var tmp = (uint)((pvm.FallPauseTimecode) + (int)delta);

                        _fallPauseTimecodeBasis = tmp;
                        pvm.FallPauseTimecode = tmp;
                    }

                    Thread.Sleep(step);
                }
            }
        }

        /// <summary>
        /// Makes the waterfall follow new rows again and ends a pause set by dragging.
        /// </summary>
        private void btnLive_Click(object sender, RoutedEventArgs e)
        {
            if (_panViewModel == null)
                return;

            _panViewModel.FallIsLive = true;
        }

        /// <summary>
        /// Starts a frequency-axis zoom drag and snapshots the X position, bandwidth and center
        /// frequency it is measured from.
        /// </summary>
        private void gridHText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_panViewModel == null)
                return;

            var xyCoord = e.GetPosition(this);
            _mouseX = xyCoord.X;

            _dragMode = DragMode.FreqZoom;
            Mouse.Capture(gridHText);
            _freqZoomXBasis = xyCoord.X;
            _freqZoomBandwidthBasis = _panViewModel.Bandwidth;
            _freqZoomCenterFreqBasis = _panViewModel.CenterFreq;
            e.Handled = true;
        }

        /// <summary>
        /// Stores X for the "new slice here" and "new TNF here" menu items and captures the mouse
        /// on the panadapter image.
        /// </summary>
        private void PanadapterImage_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var xyCoord = e.GetPosition(this);
            _mouseX = xyCoord.X;

            Mouse.Capture(PanadapterImage);
            e.Handled = true;
        }

        /// <summary>
        /// Click detection compares the down point and elapsed time with the up event. A click
        /// counts when the pointer stays on the same whole pixel and is released within 500 ms.
        /// </summary>
        private Point _lastMouseLeftButtonDownPoint;
        private const int SINGLE_CLICK_TIME_MS = 500;
        private readonly Stopwatch _clickDetectStopWatch = new Stopwatch();

        /// <summary>
        /// The stopwatch is only started here. The button-up handler stops and resets it. When
        /// single-click tuning is off, a double-click tunes instead. Either way the drag mode is
        /// FreqPan, so holding and moving pans the display.
        /// </summary>
        private void PanadapterImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _clickDetectStopWatch.Start();

            var xyCoord = e.GetPosition(this);
            _lastMouseLeftButtonDownPoint = xyCoord;
            _mouseX = xyCoord.X;

            if (!_mainViewModel.IsSingleClickTuneEnabled && e.ClickCount == 2)
            {
                var freqHz = PointToFreqHz(xyCoord);

                _panViewModel?.ClickTuneRequest(freqHz * 1e-6);
            }

            _dragMode = DragMode.FreqPan;
            Mouse.Capture(PanadapterImage);
            e.Handled = true;
        }

        /// <summary>
        /// Also wired as the button-up for the dBm and frequency axis strips. There it releases
        /// capture and clears every drag basis as well.
        /// </summary>
        private void PanadapterImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _clickDetectStopWatch.Stop();
            var elapsed = _clickDetectStopWatch.Elapsed;
            _clickDetectStopWatch.Reset();

            // Check for a "click" first
            var upMouseClickLocation = e.GetPosition(this);

            // Coordinates are truncated before comparing. Example: down at (120.4, 50.9) and up at
            // (120.8, 50.1) both truncate to (120, 50), so a release within 500 ms tunes to that
            // point.
            if (_mainViewModel.IsSingleClickTuneEnabled
                && ((int) upMouseClickLocation.X == (int) _lastMouseLeftButtonDownPoint.X)
                && ((int) upMouseClickLocation.Y == (int) _lastMouseLeftButtonDownPoint.Y)
                && elapsed < TimeSpan.FromMilliseconds(SINGLE_CLICK_TIME_MS))
            {
                var freqHz = PointToFreqHz(upMouseClickLocation);
                _panViewModel.ClickTuneRequest(freqHz * 1e-6);
            }


            Mouse.Capture(null);

            _mouseX = Double.NaN;
            _mouseY = Double.NaN;
            _freqZoomXBasis = Double.NaN;
            _freqZoomBandwidthBasis = Double.NaN;
            _freqZoomCenterFreqBasis = Double.NaN;

            _dragMode = DragMode.None;
            e.Handled = true;
        }

        /// <summary>
        /// Starts a dBm reference drag on the level-axis strip.
        /// </summary>
        private void gridVText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_panViewModel == null)
                return;

            var xyCoord = e.GetPosition(this);
            _mouseY = xyCoord.Y;

            _dragMode = DragMode.StrengthRefMove;
            Mouse.Capture(gridVText);
            e.Handled = true;
        }

        /// <summary>
        /// Read by the scroll thread's outer loop, and makes Close run only once.
        /// </summary>
        private bool _closing = false;

        /// <summary>
        /// Runs only once. It wakes the scroll thread, closes the slice and TNF views and
        /// unsubscribes from the managers. It saves the layout, detaches from and optionally closes
        /// the view model, then unhooks the mouse handlers. _panViewModel is cleared here, so
        /// dispatcher work queued earlier finds it null and returns.
        /// </summary>
        internal void Close(bool close_viewmodel, bool close_model)
        {
            if (_closing) return;
            _closing = true;

            var vm = _panViewModel;

            // Wakes a scroll thread blocked in WaitOne. With _closing already true and _fallScroll
            // false it leaves both loops.
            _semFallScroll.Set();

            gridVLines = null;
            gridHLines = null;
            gridGridDisplay = null;

            _mainViewModel.PropertyChanged -= MainViewModel_PropertyChanged;

            #region Slices
			_mainViewModel.SliceManager.SliceViewModelAdded -= SliceManager_SliceViewModelAdded;
			_mainViewModel.SliceManager.SliceViewModelRemoved -= SliceManager_SliceViewModelRemoved;

			lock (_sliceFlagViewList)
			{
				foreach (var sfv in _sliceFlagViewList)
				{
					sfv.Close(true);
				}

				_sliceFlagViewList.Clear();
			}
            #endregion

            #region TNF
            _mainViewModel.TNFManager.TNFViewModelAdded -= TNFManager_TNFViewModelAdded;
            _mainViewModel.TNFManager.TNFViewModelRemoved -= TNFManager_TNFViewModelRemoved;

            lock (_tnfViewList)
            {
                foreach (var v in _tnfViewList)
                {
                    v.Close(false);
                }

                _tnfViewList.Clear();
            }

			#endregion

			// The layout and popout state are saved only while the tile controller is visible. The
			// same eight stream IDs as in the Loaded handler pick the settings slots.
			if (vm != null && TilePanController.IsVisible == true)
			{
				switch(_streamID)
				{
					case 0x40000000:
						Properties.Settings.Default.PanSize0 = TilePanController.SaveLayout();
						Properties.Settings.Default.IsPan0PopOut = _inPopout;
						break;
					case 0x40000001:
						Properties.Settings.Default.PanSize1 = TilePanController.SaveLayout();
						Properties.Settings.Default.IsPan1PopOut = _inPopout;
						break;
					case 0x40000002:
						Properties.Settings.Default.PanSize2 = TilePanController.SaveLayout();
						Properties.Settings.Default.IsPan2PopOut = _inPopout;
						break;
					case 0x40000003:
						Properties.Settings.Default.PanSize3 = TilePanController.SaveLayout();
						Properties.Settings.Default.IsPan3PopOut = _inPopout;
						break;
					case 0x40000004:
						Properties.Settings.Default.PanSize4 = TilePanController.SaveLayout();
						Properties.Settings.Default.IsPan4PopOut = _inPopout;
						break;
					case 0x40000005:
						Properties.Settings.Default.PanSize5 = TilePanController.SaveLayout();
						Properties.Settings.Default.IsPan5PopOut = _inPopout;
						break;
					case 0x40000006:
						Properties.Settings.Default.PanSize6 = TilePanController.SaveLayout();
						Properties.Settings.Default.IsPan6PopOut = _inPopout;
						break;
					case 0x40000007:
						Properties.Settings.Default.PanSize7 = TilePanController.SaveLayout();
						Properties.Settings.Default.IsPan7PopOut = _inPopout;
						break;
				}
			}

            if (vm != null)
            {
                vm.PropertyChanged -= PanadapterViewModel_PropertyChanged;

                // The caller decides whether the view model, and through it the model, is closed
                // or only detached from this view.
                if (close_viewmodel)
                    vm.Close(close_model);

                _panViewModel = null;
            }

            if (_popOutWindow != null)
            {
                _popOutWindow.Close();
            }

            tilePanadapter.SizeChanged -= tilePanadapter_SizeChanged;
            tileWaterfall.SizeChanged -= tileWaterfall_SizeChanged;

            btnStretchUp.Click -= btnStretchUp_Click;
            btnStretchDown.Click -= btnStretchDown_Click;
            PanadapterImage.MouseLeftButtonDown -= PanadapterImage_MouseLeftButtonDown;
            PanadapterImage.MouseLeftButtonUp -= PanadapterImage_MouseLeftButtonUp;
            PanadapterImage.MouseRightButtonDown -= PanadapterImage_MouseRightButtonDown;
            PanadapterImage.MouseMove -= PanadapterImage_MouseMove;

            WaterfallImage.MouseLeftButtonDown -= PanadapterImage_MouseLeftButtonDown;
            WaterfallImage.MouseLeftButtonUp -= PanadapterImage_MouseLeftButtonUp;
            WaterfallImage.MouseRightButtonDown -= PanadapterImage_MouseRightButtonDown;
            WaterfallImage.MouseMove -= PanadapterImage_MouseMove;

            gridVText.MouseLeftButtonDown -= gridVText_MouseLeftButtonDown;
            gridVText.MouseLeftButtonUp -= PanadapterImage_MouseLeftButtonUp;
            gridVText.MouseMove -= gridVText_MouseMove;

            gridHText.MouseLeftButtonDown -= gridHText_MouseLeftButtonDown;
            gridHText.MouseLeftButtonUp -= PanadapterImage_MouseLeftButtonUp;
            gridHText.MouseMove -= gridHText_MouseMove;

            gridFallVText.MouseLeftButtonDown -= gridFallVText_MouseLeftButtonDown;
            gridFallVText.MouseLeftButtonUp -= gridFallVText_MouseLeftButtonUp;
            gridFallVText.MouseMove -= gridFallVText_MouseMove;
        }

        /// <summary>
        /// With guides enabled, every move updates the hover frequency and restarts the fade timer,
        /// whether or not a button is down. Panning needs the left button and FreqPan.
        /// </summary>
        private void PanadapterImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (_panViewModel == null)
                return;
            
            if (_mouseX == Double.NaN)
                return;

            if (_panViewModel.IsClickGuideEnabled)
            {
                var newFreq = _panViewModel.PixelToFreq(e.GetPosition(this).X);

                UpdateMouseHoverFreq(newFreq);

                ShowClickGuidesForAWhile();
            }

			if (e.LeftButton != MouseButtonState.Pressed) return;

            if (_dragMode != DragMode.FreqPan) return;

            var xyCoord = e.GetPosition(this);

            var currPos = xyCoord.X;

            var diff = currPos - _mouseX;

            _mouseX = currPos;

            if (diff == 0)
                return;

            // Content follows the pointer: dragging right lowers the center. Example: a 10 px move
            // at 0.0005 MHz per pixel lowers CenterFreq by 0.005 MHz.
            _panViewModel.CenterFreq -= diff * _panViewModel.PixelDeltaFrequency;
        }

		/// <summary>
		/// Feeds the hover readout shown with the click guides.
		/// </summary>
		private void UpdateMouseHoverFreq(double newFreqMHz)
		{
			if (_panViewModel == null) return;

			_panViewModel.MouseHoverFreqMhz = newFreqMHz;
		}

		/// <summary>
		/// Rounds to the nearest multiple of the active slice's tune step using integer Hz, or a
		/// 100 Hz step with no active slice. Example: 14.07437 MHz gives (14074370 + 50) / 100 ×
		/// 100 = 14074400 Hz, so 14.0744 MHz.
		/// </summary>
		private double GetSnapTuneFreqMHz(double newFreqMHz)
		{
			// Use the slice tune step if there is a slice, otherwise, 100 Hz default
			int stepHz = 100;
			if (_mainViewModel.ActiveSlice != null) stepHz = _mainViewModel.ActiveSlice.TuneStep;
			newFreqMHz = ((long)(newFreqMHz * 1000000) + stepHz / 2) / stepHz * stepHz * 1e-6;

			return newFreqMHz;
		}

        /// <summary>
        /// Zooms from the offset to the drag start, not from the last move, so the result depends
        /// only on where the pointer is now.
        /// </summary>
        private void gridHText_MouseMove(object sender, MouseEventArgs e)
        {
            if (_panViewModel == null)
                return;

            if (_mouseX == Double.NaN)
                return;

            if (e.LeftButton != MouseButtonState.Pressed) return;

            if (_dragMode != DragMode.FreqZoom) return;

            var xyCoord = e.GetPosition(this);

            var currPos = xyCoord.X;

            var diff = currPos - _mouseX;

            _mouseX = currPos;

            if (diff == 0)
                return;


            // Zoom Bandwidth

            // Get the offset between from the mouse to the last zoom point
            var XOffset = currPos - _freqZoomXBasis;

            // One pixel scales the starting span by 1/PanWidth, and dragging right narrows the
            // span. Example: span 0.2 MHz over 1000 px and a 100 px drag right gives -0.02, so
            // 0.18 MHz. The same drag left is multiplied by 3.5 and gives 0.27 MHz.
            var zoom = -XOffset * (_freqZoomBandwidthBasis / _panViewModel.PanWidth);

            if (XOffset < 0)
                zoom *= 3.5;

            var newBandwidth = _freqZoomBandwidthBasis + zoom;

            // perform the zoom update
            _panViewModel.Bandwidth = newBandwidth;

            // During zooming, center the zoom on the mouse... no drift
            newBandwidth = _panViewModel.Bandwidth;
            // The span is read back after setting it, so any limit applied by the view model is
            // used in the recentering below.
            var xPos = _freqZoomXBasis / _panViewModel.PanWidth;

            // Algebraically newCF = C0 + (x − 0.5)(B0 − B), which keeps the frequency under the
            // starting pixel fixed. Example: C0 14.1, B0 0.2, x 0.25, B 0.18 gives 14.095. The
            // frequency at x is 14.05 both before and after.
            var q = (_freqZoomCenterFreqBasis - (_freqZoomBandwidthBasis / 2) + xPos * _freqZoomBandwidthBasis - (_freqZoomCenterFreqBasis - (newBandwidth / 2))) / newBandwidth;
            var newCF = _freqZoomCenterFreqBasis + (q - xPos) * newBandwidth;
            _panViewModel.CenterFreq = newCF;
        }

        /// <summary>
        /// The frequency strip has its own zoom drag, so the tune guides are hidden while the
        /// pointer is over it.
        /// </summary>
        private void GridHText_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_panViewModel == null) return;

            if (_panViewModel.IsClickGuideEnabled)
            {
                HideClickGuidesFromPanMouse();
            }
        }

        /// <summary>
        /// Shifts both ends of the dBm scale by the same amount, so the range is kept. A positive
        /// pixel delta (dragging down) adds dB to both ends. Example: 5 px at 0.5 dB per pixel adds
        /// 2.5 dB.
        /// </summary>
        private void gridVText_MouseMove(object sender, MouseEventArgs e)
        {
            if (_panViewModel == null)
                return;

            if (_mouseY == Double.NaN)
                return;

            if (e.LeftButton != MouseButtonState.Pressed) return;

            if (_dragMode != DragMode.StrengthRefMove) return;

            var xyCoord = e.GetPosition(this);

            var currPos = xyCoord.Y;

            var diff = currPos - _mouseY;

            _mouseY = currPos;

            if (diff == 0)
                return;

            var diffdBm = diff * _panViewModel.PixelDeltaDbm;

            // Check if we've traveled too far up or down...

            var newHigh = _panViewModel.HighDbm + diffdBm;
            var newLow = _panViewModel.LowDbm + diffdBm;

            // The move is rejected in full when either end would pass its limit. Neither end is
            // clamped, so the range never changes here.
            if (newHigh <= _panViewModel.MaxDbm && newLow >= _panViewModel.MinDbm)
            {
                _panViewModel.HighDbm = newHigh;
                _panViewModel.LowDbm = newLow;
            }
        }

        /// <summary>
        /// Publishes the rounded panadapter size to the view model, which recalculates pixel
        /// scales. The size change then reaches UpdateGridLinesText through PanWidth and PanHeight.
        /// </summary>
        private void tilePanadapter_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_panViewModel == null)
                return;

            _panViewModel.PanWidth = (int)Math.Round(e.NewSize.Width);
            _panViewModel.PanHeight = (int)Math.Round(e.NewSize.Height);

            UpdateWaterfallLabels();
        }

        /// <summary>
        /// markers_done turns true once UpdateRFGainMarkers has placed the markers, and stays true.
        /// </summary>
        TextBlock[] _fallLabels;
        bool markers_done = false;

        /// <summary>
        /// Builds the waterfall time labels only once. Later size changes leave them alone, because
        /// their margin, text and visibility are bound by index into the view model's lists.
        /// </summary>
        private void UpdateWaterfallLabels()
        {
            if (_panViewModel == null)
                return;

            if (_fallLabels == null)
            {
                // The 87 labels must match the length of the three lists bound below. A missing
                // index leaves that label's binding without a value.
                _fallLabels = new TextBlock[87];
                var labelHeight = 0d;

                for (int i = 0; i < 87; i++)
                {
                    _fallLabels[i] = new TextBlock();
                    _fallLabels[i].FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#NapoliSerial Xlight");
                    _fallLabels[i].Foreground = new SolidColorBrush(Colors.White);
                    _fallLabels[i].HorizontalAlignment = HorizontalAlignment.Left;

                    _fallLabels[i].SetBinding(TextBlock.MarginProperty, "FallLabelMarginList[" + i + "]");
                    _fallLabels[i].SetBinding(TextBlock.TextProperty, "FallLabelTextList[" + i + "]");
                    _fallLabels[i].SetBinding(TextBlock.VisibilityProperty, "FallLabelVisibilityList[" + i + "]");

                    gridFallVText.Children.Add(_fallLabels[i]);

                    var tb = _fallLabels[i];
                    if (labelHeight == 0)
                    {
                        // The height of a "-" in the label font is measured once and handed to the
                        // view model as an offset for placing the labels.
                        var ft = new FormattedText("-", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, tb.Foreground);
                        labelHeight = ft.Height + ft.OverhangAfter;
                    }
                }

                _panViewModel.FallLabelFontOffset = labelHeight;
            }
        }

        /// <summary>
        /// The waterfall height passed on is the tile height less a fixed 19 pixels, clamped at
        /// zero. The width is passed through rounded.
        /// </summary>
        private void tileWaterfall_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_panViewModel == null)
                return;

            double offset = 19;
            var height = e.NewSize.Height - offset;

            if (height < 0)
                height = 0;

            _panViewModel.FallWidth = (int)Math.Round(e.NewSize.Width);
            _panViewModel.FallHeight = (int)Math.Round(height);
        }

        /// <summary>
        /// Sets the band named by the clicked band button and unchecks the button again.
        /// </summary>
        private void chkBandHF_Click(object sender, RoutedEventArgs e)
        {
            if (_panViewModel == null)
                return;

            var rb = sender as CheckBox;
            if (rb == null) return;

            // The WWV and GEN buttons send fixed band IDs instead of their captions. Every other
            // button sends its caption as the band name.
            if (rb.Content.ToString() == "WWV")
            {
                _panViewModel.SetBand("33");
            }
            else if (rb.Content.ToString() == "GEN")
            {
                _panViewModel.SetBand("34");
            }
            else
            {
                _panViewModel.SetBand(rb.Content.ToString());
            }

            rb.IsChecked = false;
        }

        /// <summary>
        /// The button is unchecked first, so it never stays latched, even when one of the returns
        /// below fires.
        /// </summary>
        private void chkBandXvtr_Click(object sender, RoutedEventArgs e)
        {
            if (_panViewModel == null)
                return;

            var rb = sender as CheckBox;
            if (rb == null) return;

            rb.IsChecked = false;

            // The transverter number is the part of the control name after its first 11
            // characters. Example: chkBandXvtr3 gives "3", which is 1-based and becomes display
            // order 2, and the main view model maps that order to a transverter index.
            if (rb.Name.Length < 12) return;
            var name = rb.Name.Substring(11);

            int result;
            if (!Int32.TryParse(name, out result)) return;

            var index = _mainViewModel.GetXvtrIndexFromOrder(result - 1);

            if (index < 0) return;

            _panViewModel.SetBand("X" + index);
        }

        /// <summary>
        /// The HF and transverter band grids swap visibility. Unchecking keeps the switch button
        /// from latching.
        /// </summary>
        private void chkBandSwitchToXvtr_Click(object sender, RoutedEventArgs e)
        {
            chkBandSwitchToXvtr.IsChecked = false;
            gridBandHF.Visibility = Visibility.Hidden;
            gridBandXvtr.Visibility = Visibility.Visible;
        }

        private void chkBandSwitchToHF_Click(object sender, RoutedEventArgs e)
        {
            chkBandSwitchToHF.IsChecked = false;
            gridBandHF.Visibility = Visibility.Visible;
            gridBandXvtr.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Each slice on this pan gets one entry in each list: a flag, a passive filter band, a
        /// transparent filter overlay that tracks the pointer, a filter widget and an off-screen
        /// indicator. Each list has its own lock.
        /// </summary>
        List<SliceFlagView> _sliceFlagViewList = new List<SliceFlagView>();
        List<SliceFilterView> _sliceFilterViewList1 = new List<SliceFilterView>();
        List<SliceFilterView> _sliceFilterViewList2 = new List<SliceFilterView>();
        List<SliceFilterWidgetView> _sliceFilterWidgetViewList = new List<SliceFilterWidgetView>();
        List<SliceOffScreenView> _sliceOffScreenViewList = new List<SliceOffScreenView>();

        /// <summary>
        /// Builds the five per-slice views, subscribes the overlay and widget mouse handlers, adds
        /// each view to its grid layer, then asks the main window to refresh blanking across
        /// panadapters.
        /// </summary>
        private void AddSliceView(SliceViewModel svm)
        {
            if (_panViewModel == null)
                return;

            var sfv = new SliceFlagView(_mainViewModel, _panViewModel, svm, _rvm);
            lock (_sliceFlagViewList)
            {
                _sliceFlagViewList.Add(sfv);
            }

            // the non-interactive filter display
            var sfv1 = new SliceFilterView(_mainViewModel, _panViewModel, svm);

            // the interactive (roll over guide) filter display
            var sfv2 = new SliceFilterView(_mainViewModel, _panViewModel, svm);

            // This second filter view is fully transparent and sits in gridPan. It exists to catch
            // the pointer over the filter passband so the click guides keep tracking there.
            sfv2.MouseEnter += new MouseEventHandler(Filter2_MouseEnter);
            sfv2.MouseMove += new MouseEventHandler(Filter2_MouseMove);
            sfv2.MouseLeave += new MouseEventHandler(Filter2_MouseLeave);

            sfv2.Opacity = 0;

            lock (_sliceFilterViewList1)
            {
                _sliceFilterViewList1.Add(sfv1);
            }

            lock (_sliceFilterViewList2)
            {
                _sliceFilterViewList2.Add(sfv2);
            }
            var sfwv = new SliceFilterWidgetView(_mainViewModel, _panViewModel, svm);

            lock (_sliceFilterWidgetViewList)
            {
                _sliceFilterWidgetViewList.Add(sfwv);
            }

            sfwv.MouseEnter += new MouseEventHandler(FilterWidget_MouseEnter);

            var sovi = new SliceOffScreenView(_mainViewModel, _panViewModel, this, svm);

            lock (_sliceOffScreenViewList)
            {
                _sliceOffScreenViewList.Add(sovi);
            }

            gridSliceFlag.Children.Add(sfv);

            gridSliceFilter.Children.Add(sfv1);
            gridPan.Children.Add(sfv2);

            gridSliceFilterWidget.Children.Add(sfwv);

            gridSliceOffScreen.Children.Add(sovi);


            if (_mainWindow == null)
            {
                var xamTilesControl = this.FindParent<XamTilesControl>();
                _mainWindow = xamTilesControl.FindParent<MainWindow>();
            }

            _mainWindow.UpdatePanadapterBlanking();
        }

        /// <summary>
        /// Matches by view model reference against the flag list only, because every added slice
        /// has exactly one flag.
        /// </summary>
        public bool ContainsSlice(SliceViewModel svm)
        {
            lock (_sliceFlagViewList)
            {
                foreach (var sfv in _sliceFlagViewList)
                {
                    if (sfv.SliceViewModel == svm) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Undoes AddSliceView per list. The handlers subscribed at creation are removed before
        /// each view is closed, and a view missing from a list is skipped. Like AddSliceView it
        /// ends with a blanking refresh.
        /// </summary>
        private void RemoveSliceView(SliceViewModel svm)
        {
            // remove the slice flag view
            lock (_sliceFlagViewList)
            {
                var sfv = _sliceFlagViewList.FirstOrDefault(x => x.SliceViewModel == svm);
                if (sfv != null)
                {
                    sfv.Close(true);
                    _sliceFlagViewList.Remove(sfv);
                }
            }

            // remove the slice filter view

            // the non-interactive 
            lock (_sliceFilterViewList1)
            {
                var sfv = _sliceFilterViewList1.FirstOrDefault(x => x.SliceViewModel == svm);
                if (sfv != null)
                {
                    sfv.Close();
                    _sliceFilterViewList1.Remove(sfv);
                }
            }

            // the interactive (rollover tooltip)

            lock (_sliceFilterViewList2)
            {
                var sfv = _sliceFilterViewList2.FirstOrDefault(x => x.SliceViewModel == svm);

                if (sfv != null)
                {
                    sfv.MouseEnter -= Filter2_MouseEnter;
                    sfv.MouseMove -= Filter2_MouseMove;
                    sfv.MouseLeave -= Filter2_MouseLeave;
                    sfv.Close();
                    _sliceFilterViewList2.Remove(sfv);
                }
            }
            // teardown the filter widgets
            lock (_sliceFilterWidgetViewList)
            {
                var sfv = _sliceFilterWidgetViewList.FirstOrDefault(x => x.SliceViewModel == svm);
                if (sfv != null)
                {
                    sfv.MouseEnter -= FilterWidget_MouseEnter;
                    sfv.Close();
                    _sliceFilterWidgetViewList.Remove(sfv);
                }
            }

            lock (_sliceOffScreenViewList)
            {
                var soiv = _sliceOffScreenViewList.FirstOrDefault(x => x.SliceViewModel == svm);
                if (soiv != null)
                {
                    soiv.Close(false);
                    _sliceOffScreenViewList.Remove(soiv);
                }
            }


            if (_mainWindow == null)
            {
                var xamTilesControl = this.FindParent<XamTilesControl>();
                _mainWindow = xamTilesControl.FindParent<MainWindow>();
            }

            _mainWindow.UpdatePanadapterBlanking();
        }

        /// <summary>
        /// Restacks the visible off-screen indicators on both sides.
        /// </summary>
        public void UpdateOffScreenIndicatorPositions()
        {
            _updateOffScreenMarginsLeft();
            _updateOffScreenMarginsRight();
        }

        private int _getOffScreenIndicatorsLeft() 
        { 
            lock (_sliceOffScreenViewList)
            {
                return _sliceOffScreenViewList.Count(x => x.IsVisible && x.VisualState == SliceVisualState.OffScreenLeft); 
            }
        }
        private int _getOffScreenIndicatorsRight() 
        {
            lock (_sliceOffScreenViewList)
            {
                return _sliceOffScreenViewList.Count(x => x.IsVisible && x.VisualState == SliceVisualState.OffScreenRight); 
            }
        }

        /// <summary>
        /// The stacking pitch is the button height plus a 50 px gap.
        /// </summary>
        private double _getOffScreenIndicatorHeight(Button offScreenButton)
        {
            return offScreenButton.Height + 50;
        }

        /// <summary>
        /// Stacks the visible left indicators around their default position at top = (index −
        /// count/2) × pitch. Example: three indicators with 20 px buttons have a 70 px pitch and
        /// count/2 = 1, so their tops are -70, 0 and 70.
        /// </summary>
        private void _updateOffScreenMarginsLeft()
        {
            int count = _getOffScreenIndicatorsLeft();
            int count_left = count / 2;
            int index = 0;

            lock (_sliceOffScreenViewList)
            {
                foreach (SliceOffScreenView soiv in _sliceOffScreenViewList)
                {
                    if (soiv.IsVisible && soiv.VisualState == SliceVisualState.OffScreenLeft)
                    {
                        double marginTop = (-1 * count_left * _getOffScreenIndicatorHeight(soiv.OffScreenIndicatorLeft) + _getOffScreenIndicatorHeight(soiv.OffScreenIndicatorLeft) * index++);
                        var margin = soiv.OffScreenIndicatorLeft.Margin;
                        soiv.OffScreenIndicatorLeft.Margin = new Thickness(margin.Left, marginTop, margin.Right, margin.Bottom);

                    }
                }
            }
        }

        /// <summary>
        /// Same stacking as the left side, using the right indicator buttons.
        /// </summary>
        private void _updateOffScreenMarginsRight()
        {
            int count = _getOffScreenIndicatorsRight();
            int count_right = count / 2;

            int index = 0;
            lock (_sliceOffScreenViewList)
            {
                foreach (SliceOffScreenView soiv in _sliceOffScreenViewList)
                {
                    if (soiv.IsVisible && soiv.VisualState == SliceVisualState.OffScreenRight)
                    {
                        double marginTop = (-1 * count_right * _getOffScreenIndicatorHeight(soiv.OffScreenIndicatorRight) + _getOffScreenIndicatorHeight(soiv.OffScreenIndicatorRight) * index++);
                        var margin = soiv.OffScreenIndicatorRight.Margin;
                        soiv.OffScreenIndicatorRight.Margin = new Thickness(margin.Left, marginTop, margin.Right, margin.Bottom);
                    }
                }
            }
        }

        

        /// <summary>
        /// Skips a TNF that is already shown, matching either the same view model or the same ID.
        /// The flag is created first because the TNF view is given the flag it pairs with.
        /// </summary>
        private void AddTNFView(TNFViewModel tvm)
        {
            // Make sure the tvm isn't already being displayed...
            lock (_tnfViewList)
            {
                foreach (var v in _tnfViewList)
                {
                    if (v.TNFViewModel == tvm || v.ID == tvm.ID)
                    {
                        return;
                    }
                }
            }

            var tnfFlag = new TNFFlag(_rvm, _panViewModel, tvm);
            lock (_tnfFlagList)
            {
                _tnfFlagList.Add(tnfFlag);
            }

            var tnfView = new TNFView(_rvm, _panViewModel, tvm, tnfFlag, _mainViewModel);
            lock (_tnfViewList)
            {
                _tnfViewList.Add(tnfView);
            }

            gridTNF.Children.Add(tnfView);
            gridTNF.Children.Add(tnfFlag);
        }

        /// <summary>
        /// Blocks further add-slice clicks until the view model allows them again, and requests a
        /// slice on this panadapter with frequency 0.
        /// </summary>
        private void btnAddSlice_Click(object sender, RoutedEventArgs e)
        {
            if (_panViewModel == null)
                return;

            _panViewModel.AllowNewSlices = false;
            _mainViewModel.RadioViewModel?.Radio?.RequestSlice(_panViewModel.Panadapter, "", 0);
        }

        private void btnDisabledNewSlice_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Slice limit has been reached. Close a Slice and try again.");
        }

        /// <summary>
        /// Requests a TNF with frequency 0 on this panadapter's stream.
        /// </summary>
        private void btnAddTNF_Click(object sender, RoutedEventArgs e)
        {
            if (_panViewModel == null || _panViewModel.Panadapter == null)
                return;

            _rvm?.Radio?.RequestTNF(0, _panViewModel.Panadapter.StreamID);
        }

        /// <summary>
        /// Places the markers once. When the slider's template has not produced the grid named
        /// gridMarker yet, it returns without setting markers_done, so the Loaded handler or a
        /// later RFGainMarkers change can retry.
        /// </summary>
        private void UpdateRFGainMarkers()
        {
            if (_panViewModel == null)
                return;

			var newRfGainMarkers = _panViewModel.RFGainMarkers;

			if (newRfGainMarkers == null) return;

			if (this.markers_done == true) return;

			Grid placementGrid = null;
			sliderRFGain.FindChildren<Grid>().ForEach(x =>
			{
				if (x.Name == "gridMarker") placementGrid = x;
			});

			if (placementGrid == null) return;

			this.markers_done = true;

			placementGrid.Children.Clear();

			foreach (var value in newRfGainMarkers)
			{
				double marker = value;

				var markerImage = new SliderMarker();
				var markerImageOffset = 1.5;
				// Maps the marker value linearly onto the grid width, then centres the marker
				// image and shifts it 1.5 px more. Example: range 0–30, marker 10, grid 90 px
				// wide, image 9 px gives 30 − 4.5 − 1.5 = 24.
				var markerImageX = (marker - _panViewModel.RFGainLow) / (_panViewModel.RFGainHigh - _panViewModel.RFGainLow) * placementGrid.Width - (markerImage.Width / 2) - markerImageOffset;

				markerImage.HorizontalAlignment = HorizontalAlignment.Left;
				markerImage.Margin = new Thickness(markerImageX, 0, -4.5, 0);
				placementGrid.Children.Add(markerImage);
			}
        }

        /// <summary>
        /// Looks through this control's SliceFlagView children for one that shows the active slice.
        /// </summary>
        private bool ActiveSliceInThisPanadapter()
        {
            var activeSlice = _mainViewModel.ActiveSlice;
            if (activeSlice == null) return false;

			var sliceViews = this.FindChildren<SliceFlagView>();

            foreach (var sliceView in sliceViews)
            {
                // if the slice view is showing it's active slice in this pan there's no need to
                // try to move it with a click.
                if (sliceView.SliceViewModel == activeSlice)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Integer division truncates to the tune step instead of rounding. Example: 14074370 Hz
        /// with step 100 becomes 14074300 Hz, so Freq = 14.0743.
        /// </summary>
        private void TuneActiveSlice(Point p)
        {            
            var vm = _mainViewModel.ActiveSlice;
            if (vm == null) return;

            var freqHz = PointToFreqHz(p);
            var step = vm.TuneStep;

            freqHz = freqHz / step * step;

            vm.Freq = Math.Round(freqHz * 1e-6, 6);
        }

        /// <summary>
        /// Converts a control X position to whole Hz, or returns 0 when there is no view model.
        /// </summary>
        private long PointToFreqHz(Point p)
        {
            if (_panViewModel == null)
                return 0;

            return (long) Math.Round(_panViewModel.PixelToFreq(p.X) * 1e6);
        }

        /// <summary>
        /// The new slice is placed at the clicked frequency snapped to the nearest tune step.
        /// Adding stays blocked until the view model allows it again.
        /// </summary>
        private void CreateNewSliceAtXPoint(double X)
        {
            if (_panViewModel == null)
                return;

            _panViewModel.AllowNewSlices = false;

            var freqHz = Math.Round(_panViewModel.PixelToFreq(X) * 1e6);
            var freqMhz = _panViewModel.PixelToFreq(X);
            freqMhz = GetSnapTuneFreqMHz(freqMhz);
            _mainViewModel.RadioViewModel?.Radio?.RequestSlice(_panViewModel.Panadapter, "", freqMhz);
        }

        /// <summary>
        /// The frequency is rounded to whole Hz and then expressed in MHz with six decimals.
        /// </summary>
        private void CreateNewTNFAtXPoint(double X)
        {
            if (_panViewModel == null)
                return;

            var center = Math.Round(((long)Math.Round(_panViewModel.PixelToFreq(X) * 1e6) * 1e-6), 6);

            if (_panViewModel.Panadapter != null)
                _rvm?.Radio?.RequestTNF(center, _panViewModel.Panadapter.StreamID);
        }

        /// <summary>
        /// Chooses a left or right side for each on-screen slice flag by trying every combination
        /// and keeping the one whose flags are hidden least. The work doubles with each visible
        /// slice: 3 slices mean 8 layouts, 10 slices mean 1024.
        /// </summary>
        private void OptimizeSliceFlags()
        {
            var allSliceViews = new List<SliceFlagView>();

            lock (_sliceFlagViewList)
            {
                foreach (var sfv in _sliceFlagViewList)
                {
                    // Only slices strictly inside the displayed frequency range take part. Flags
                    // of other slices keep their current side.
                    if (sfv.SliceViewModel != null && sfv.SliceViewModel.Freq > _panViewModel.LowFreq && sfv.SliceViewModel.Freq < _panViewModel.HighFreq)
                        allSliceViews.Add(sfv);
                }
            }

            if (allSliceViews.Count == 0) return;

            var combinations = (int)Math.Pow(2, allSliceViews.Count);
            var scores = new double[combinations];

            // Every flag is assumed to be as wide as the first. A width of 0, such as before
            // layout, skips the optimisation.
            var flagWidth = allSliceViews[0].gridSRData.Width;

            if (flagWidth == 0) return;

            for (var indices = 0; indices < combinations; indices++)
            {
                // indices is a bit mask with each bit indexing an element in allSliceViews
                // a bit value of 0 means the flag takes the left side, 1 means the flag takes the right side
                // get the left and right extents of each slice view
                var leftPoints = new double[allSliceViews.Count];
                // Bit x of the mask picks slice x's side: 1 puts the flag right of the slice line,
                // 0 puts it left.
                var rightPoints = new double[allSliceViews.Count];

                for (var x = 0; x < allSliceViews.Count; x++)
                {
                    var sliceView = allSliceViews[x];
                    var isRight = false;
                    if ((indices & (int)Math.Pow(2, x)) != 0) isRight = true;

                    var sliceFreq = sliceView.SliceViewModel.Freq;

                    // With RIT on, the flag anchors at the offset frequency; the RIT value is in
                    // Hz, hence the 1e-6 to MHz.
                    if (sliceView.SliceViewModel.RITOn)
                    {
                        sliceFreq += sliceView.SliceViewModel.RITFreq * 1.0e-6;
                    }

                    var ssvFreqPosition = _panViewModel.FreqToPixel(sliceFreq);

                    // A right flag spans [pos, pos + w + 4] and a left flag spans [pos − 4 − w,
                    // pos], leaving a 4 px gap on the line side.
                    if (isRight)
                    {
                        leftPoints[x] = ssvFreqPosition;
                    }
                    else
                    {
                        leftPoints[x] = ssvFreqPosition - 4 - flagWidth;
                    }

                    rightPoints[x] = leftPoints[x] + flagWidth + 4;
                }

                // Evaluate score

                var score = 0.0;
                for (var i = 0; i < allSliceViews.Count; i++)
                {
                    var left = leftPoints[i];
                    var right = rightPoints[i];

                    // First the span is clipped to the control's width, so any part off either
                    // edge counts as hidden.
                    if (left < 0) left = 0;
                    if (right > ActualWidth) right = ActualWidth;

                    // Check for intersections
                    for (var j = 0; j < allSliceViews.Count; j++)
                    {
                        // Then the visible span is trimmed by every other flag that covers its
                        // left or right end. A flag that covers both ends shrinks it to zero
                        // width.
                        if (j == i) continue;

                        // Is left between j's left and right?
                        if (leftPoints[j] <= left && rightPoints[j] >= left)
                        {
                            // The visible part starts at j's right
                            left = Math.Min(rightPoints[j], right);
                        }
                        else
                        if (leftPoints[j] <= right && rightPoints[j] >= right)
                        {
                            right = Math.Max(leftPoints[j], left);
                        }
                    }

                    // The score is the hidden fraction of this flag: width 100 with 60 px visible
                    // gives 0.4. Rounding to six places keeps tiny floating noise from deciding
                    // between equal layouts.
                    var xValue = (flagWidth - (right - left)) / flagWidth;

                    score += Math.Round(xValue, 6);
                }

                scores[indices] = score;
            }

            // Find the lowest score...
            var maxScore = Double.MaxValue;
            // Despite the names, this finds the lowest score. The strict comparison keeps the
            // first mask on ties, so the all-left layout, mask 0, wins any tie it is part of.
            var maxIndices = -1;

            for (var x = 0; x < scores.Length; x++)
            {
                if (scores[x] >= maxScore)
                {
                    continue;
                }

                maxScore = scores[x];
                maxIndices = x;
            }

            // Apply the maxIndices to the slice view
            for (var x = 0; x < allSliceViews.Count; x++)
            {
                var sliceView = allSliceViews[x];
                // Diversity slices skip the score: the child flag always goes right and the parent
                // flag left.
                if (sliceView.SliceViewModel.DiversityOn == false)
                {
                    if ((maxIndices & (int)Math.Pow(2, x)) != 0)
                    {
                        if(sliceView.SliceViewModel.VisualState != SliceVisualState.OnScreenInfoRight)
                        {
                            sliceView.SliceViewModel.VisualState = SliceVisualState.OnScreenInfoRight;
                        }
                    }
                    else
                    {
                        if(sliceView.SliceViewModel.VisualState !=SliceVisualState.OnScreenInfoLeft)
                        {
                            sliceView.SliceViewModel.VisualState = SliceVisualState.OnScreenInfoLeft;
                        }
                    }
                }
                else if(sliceView.SliceViewModel.DiversityOn == true)
                {
                    if(sliceView.SliceViewModel.DiversityChild == true)
                    {
                        sliceView.SliceViewModel.VisualState = SliceVisualState.OnScreenInfoRight;
                    }
                    else
                    {
                        sliceView.SliceViewModel.VisualState = SliceVisualState.OnScreenInfoLeft;
                    }
                }
            }
        }

        /// <summary>
        /// Walks 1, 2, 5 × 10^k MHz upward from 1e-6 until adjacent lines would be at least 35 px
        /// apart. Example: a span of 0.2 MHz over 1000 px tries 0.005 (25 px) and returns 0.01 (50
        /// px).
        /// </summary>
        private double CalculateFreqStepSize(double bw, double width)
        {
            var mults = new[] { 1d, 2d, 5d };

            var currentValue = -6;

            var toggle = 0;

            var distance = 0d;
            var bw_delta = 0d;
            while (distance < 35)
            {
                bw_delta = mults[toggle++] * Math.Pow(10, currentValue);

                if (toggle > mults.Length - 1)
                {
                    toggle = 0;
                    currentValue++;
                }

                distance = width / (bw / bw_delta);
            }

            return bw_delta;
        }

        /// <summary>
        /// Starts from the grid-line step, then widens it in whole multiples until labels are at
        /// least 70 px apart, or 140 px when the top frequency is 100 MHz or higher. Example: step
        /// 0.01 at 50 px becomes 0.02 at 100 px, giving ceil(0.2/0.02) = 10 labels.
        /// </summary>
        private void UpdateHText()
        {
            if (_panViewModel == null)
                return;

            var bw = _panViewModel.Bandwidth;
            var width = _panViewModel.PanWidth;

            if (bw < 0)
                return;

            var step = CalculateFreqStepSize(bw, width);
            var numItems = (int)Math.Ceiling(bw / step);

            double distance = width / (bw / step);
            var step2 = step;

            var minDistance = 70;
            if (_panViewModel.HighFreq >= 100)
                minDistance = 140;

            while (distance < minDistance)
            {
                step2 += step;
                numItems = (int)Math.Ceiling(bw / step2);
                distance = width / (bw / step2);
            }

            step = step2;

            // Reuses text blocks by trimming or appending until exactly numItems children exist.
            if (gridHText.Children.Count > numItems)
            {
                var numDel = gridHText.Children.Count - numItems;
                gridHText.Children.RemoveRange(numItems, numDel);
            }

            if (gridHText.Children.Count < numItems)
            {
                var numNew = numItems - gridHText.Children.Count;
                for (var x = 0; x < numNew; x++)
                {
                    var newTB = new TextBlock();
                    newTB.FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#NapoliSerial Xlight");
                    newTB.Foreground = new SolidColorBrush(Colors.White);
                    newTB.HorizontalAlignment = HorizontalAlignment.Left;
                    gridHText.Children.Add(newTB);
                }
            }

            var lowBig = _panViewModel.LowFreq;
            // First label is the first multiple of the step at or above the low edge. Example: a
            // low edge of 14.003 MHz with step 0.02 gives 14.02.
            var curLow = Math.Ceiling(lowBig / step) * step;

            double prevVal = 0;
            double prevPix = 0;
            var baseValFmt = "f3";

			// Steps below 1 kHz use four decimals, and a dot is then put before the last digit.
			// Example: 14.0743 becomes "14.074.3".
			if (step < 0.001)
			{
				baseValFmt = "f4";
			}
            for (var i = 0; i < numItems; i++)
            {
                var tb = (TextBlock)gridHText.Children[i];
                var val = curLow + (i * step);
                var newVal = Math.Round(val);

                if (newVal != prevVal)
                {
                    prevVal = newVal;
                    // Each label is shifted left by the width of its whole-MHz digits, so the text
                    // after them starts at the grid-line position. The width is re-measured only
                    // when the rounded whole value changes.
                    prevPix = (int)new FormattedText(newVal.ToString("f0"), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, tb.Foreground).WidthIncludingTrailingWhitespace;
                }

                tb.Text = val.ToString(baseValFmt, System.Globalization.CultureInfo.InvariantCulture);
                if (step < 0.001)
                {
                    tb.Text = tb.Text.Insert(tb.Text.Length - 1, ".");
                }

                var freq = val;
                var pixelPos = (int)((freq - lowBig) / _panViewModel.PixelDeltaFrequency) - prevPix;
                tb.Margin = new Thickness(pixelPos, 0, 0, 0);
            }
        }

        /// <summary>
        /// Uses the unwidened step, so vertical lines can be denser than the labels above them. The
        /// low edge here comes from CenterFreq and Bandwidth, not LowFreq.
        /// </summary>
        private void UpdateVLines()
        {
            if (_panViewModel == null)
                return;

            var bw = _panViewModel.Bandwidth;
            var width = _panViewModel.PanWidth;

            if (bw < 0)
                return;

            var step = CalculateFreqStepSize(bw, width);
            var numItems = (int)Math.Ceiling(bw / step);

            var distance = width / (bw / step);

            if (gridVLines.Children.Count > numItems)
            {
                var numDel = gridVLines.Children.Count - numItems;
                gridVLines.Children.RemoveRange(numItems, numDel);
            }

            if (gridVLines.Children.Count < numItems)
            {
                var numNew = numItems - gridVLines.Children.Count;
                for (var x = 0; x < numNew; x++)
                {
                    var newLine = new VerticalGridLine();
                    newLine.HorizontalAlignment = HorizontalAlignment.Left;
                    gridVLines.Children.Add(newLine);
                }
            }

            var lowBig = _panViewModel.CenterFreq - _panViewModel.Bandwidth / 2;
            var curLow = Math.Ceiling(lowBig / step) * step;


            for (var i = 0; i < numItems; i++)
            {
                var line = (VerticalGridLine)gridVLines.Children[i];
                var freq = curLow + (i * step);
                var pixelPos = (int)((freq - lowBig) / _panViewModel.PixelDeltaFrequency);
                line.Margin = new Thickness(pixelPos, 0, 0, 0);
            }
        }

        /// <summary>
        /// Same 1-2-5 search as the frequency axis, starting at 0.1 dB and stopping at the first
        /// step at least 20 px tall. Example: 100 dB over 400 px tries 1 (4 px) and 2 (8 px), then
        /// returns 5 (20 px).
        /// </summary>
        private double CalculateDbmStepSize(double dbm_range, double height)
        {
            var mults = new[] { 1d, 2d, 5d };

            var currentValue = -1;

            var toggle = 0;

            var distance = 0d;
            var bw_delta = 0d;
            while (distance < 20)
            {
                bw_delta = mults[toggle++] * Math.Pow(10, currentValue);

                if (toggle > mults.Length - 1)
                {
                    toggle = 0;
                    currentValue++;
                }

                distance = height / (dbm_range / bw_delta);
            }

            return bw_delta;
        }

        /// <summary>
        /// Widens the step until labels are at least 40 px apart. Continuing that example, 5 dB
        /// becomes 10 dB at 40 px. The last label is dropped when it would lie above HighDbm.
        /// </summary>
        private void UpdateVText()
        {
            if (_panViewModel == null)
                return;

            var low = _panViewModel.LowDbm;
            var high = _panViewModel.HighDbm;
            var range = high - low;

            var height = _panViewModel.PanHeight;

            var step = CalculateDbmStepSize(range, height);
            var numItems = (int)Math.Ceiling(range / step);

            double distance = height / (range / step);

            var step2 = step;
            while (distance < 40)
            {
                step2 += step;
                numItems = (int)Math.Ceiling(range / step2);
                distance = height / (range / step2);
            }

            step = step2;

            var startValue = Math.Ceiling(low / step) * step;
            if (startValue + (numItems - 1) * step > high)
                numItems--;

            if (gridVText.Children.Count > numItems)
            {
                var numDel = gridVText.Children.Count - numItems;
                gridVText.Children.RemoveRange(numItems, numDel);
            }

            if (gridVText.Children.Count < numItems)
            {
                var numNew = numItems - gridVText.Children.Count;
                for (var x = 0; x < numNew; x++)
                {
                    var newTB = new TextBlock();
                    newTB.FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#NapoliSerial Xlight");
                    newTB.Foreground = new SolidColorBrush(Colors.White);
                    newTB.HorizontalAlignment = HorizontalAlignment.Left;
                    gridVText.Children.Add(newTB);
                }
            }

            double tbHeight = 0;

            for (var i = 0; i < numItems; i++)
            {
                var tb = (TextBlock)gridVText.Children[i];

                // The value is truncated to int before placing, and the label's height is
                // subtracted so its bottom sits on the line. Example: height 400, LowDbm -130,
                // 0.25 dB/px and label -100 give 400 − 120 − labelHeight.
                var top = (int)(startValue + i * step);

                if (tbHeight == 0)
                {
                    var ft = new FormattedText("-", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, tb.Foreground);
                    tbHeight = ft.Height + ft.OverhangAfter;
                }

                tb.Text = (startValue + i * step).ToString("f0");

                var pixelPos = (int)(height - ((top - low) / _panViewModel.PixelDeltaDbm)) - (int)tbHeight;

                tb.Margin = new Thickness(0, pixelPos, 0, 0);
            }
        }

        /// <summary>
        /// Uses the unwidened step and a truncated count, unlike the labels. Example: range 100 dB
        /// and step 5 give 20 lines from -130, and -130 + 19 × 5 = -35 does not exceed -30, so all
        /// 20 stay.
        /// </summary>
        private void UpdateHLines()
        {
            if (_panViewModel == null)
                return;

            var low = _panViewModel.LowDbm;
            var high = _panViewModel.HighDbm;
            var range = high - low;

            var height = _panViewModel.PanHeight;

            var step = CalculateDbmStepSize(range, height);
            var numItems = (int)(range / step);

            var startValue = Math.Ceiling(low / step) * step;

            if (startValue + (numItems - 1) * step > high)
                numItems--;

            if (gridHLines.Children.Count > numItems)
            {
                var numDel = gridHLines.Children.Count - numItems;
                gridHLines.Children.RemoveRange(numItems, numDel);
            }

            if (gridHLines.Children.Count < numItems)
            {
                var numNew = numItems - gridHLines.Children.Count;
                for (var x = 0; x < numNew; x++)
                {
                    var newLine = new HorizontalGridLine();
                    newLine.VerticalAlignment = VerticalAlignment.Top;
                    gridHLines.Children.Add(newLine);
                }
            }

            for (var i = 0; i < numItems; i++)
            {
                var line = (HorizontalGridLine)gridHLines.Children[i];
                var top = (int)(startValue + i * step);
                var pixelPos = (int)(height - ((top - low) / _panViewModel.PixelDeltaDbm));
                line.Margin = new Thickness(0, pixelPos, 0, 0);
            }
        }

        #region menu_timer

        /// <summary>
        /// Created on first use, with a 4 s interval. Its tick unchecks every menu button.
        /// </summary>
        private DispatcherTimer menu_timer;

        private void ResetMenuTimer_Private()
        {
            if (menu_timer == null)
            {
                menu_timer = new DispatcherTimer();
                menu_timer.Interval = new TimeSpan(0, 0, 4);
                menu_timer.Tick += menu_timer_Tick;
            }

            menu_timer.Start();
        }

        /// <summary>
        /// Queued on the dispatcher because DispatcherTimer must be used from the thread that owns
        /// it.
        /// </summary>
        private void ResetMenuTimer()
        {
            // Make sure we're on the UI thread
            Dispatcher.BeginInvoke(new Action(ResetMenuTimer_Private));
        }

        private void StopMenuTimer()
        {
            if (menu_timer == null)
                return;

            // Make sure we're on the UI thread
            Dispatcher.BeginInvoke(new Action(menu_timer.Stop));
        }

        /// <summary>
        /// Stops first so the menus close once per timeout. Unchecking each button hides its panel
        /// through its CheckedChanged handler.
        /// </summary>
        private void menu_timer_Tick(object sender, EventArgs e)
        {
            menu_timer.Stop();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                chkboxBand.IsChecked = false;
                chkboxRXTX.IsChecked = false;
                chkboxAnt.IsChecked = false;
                chkboxDisplay.IsChecked = false;
                chkboxDax.IsChecked = false;
            }));
        }

        /// <summary>
        /// Compares with false, so a null (indeterminate) button counts as still on.
        /// </summary>
        private bool AreAllMenusOff()
        {
            return chkboxBand.IsChecked == false && chkboxRXTX.IsChecked == false && chkboxAnt.IsChecked == false && chkboxDisplay.IsChecked == false && chkboxDax.IsChecked == false;
        }

        /// <summary>
        /// The five menu handlers keep at most one panel open: checking one unchecks the other
        /// four. The timer is stopped when the last one closes.
        /// </summary>
        private void chkboxBand_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (chkboxBand.IsChecked == true)
            {
                chkboxRXTX.IsChecked = false;
                chkboxAnt.IsChecked = false;
                chkboxDisplay.IsChecked = false;
                chkboxDax.IsChecked = false;
                gridBandPanel.Visibility = Visibility.Visible;
            }
            else
            {
                gridBandPanel.Visibility = Visibility.Hidden;
                if (AreAllMenusOff())
                {
                    StopMenuTimer();
                }
            }
        }

        private void chkboxRXTX_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (chkboxRXTX.IsChecked == true)
            {
                chkboxBand.IsChecked = false;
                chkboxAnt.IsChecked = false;
                chkboxDisplay.IsChecked = false;
                chkboxDax.IsChecked = false;
                gridRXTXPanel.Visibility = Visibility.Visible;
            }
            else
            {
                gridRXTXPanel.Visibility = Visibility.Hidden;
                if (AreAllMenusOff())
                {
                    StopMenuTimer();
                }
            }
        }

        private void chkboxAnt_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (chkboxAnt.IsChecked == true)
            {
                chkboxBand.IsChecked = false;
                chkboxRXTX.IsChecked = false;
                chkboxDisplay.IsChecked = false;
                chkboxDax.IsChecked = false;
                gridAntennaPanel.Visibility = Visibility.Visible;
            }
            else
            {
                gridAntennaPanel.Visibility = Visibility.Hidden;
                if (AreAllMenusOff())
                {
                    StopMenuTimer();
                }
            }
        }

        private void chkboxDisplay_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (chkboxDisplay.IsChecked == true)
            {
                chkboxBand.IsChecked = false;
                chkboxRXTX.IsChecked = false;
                chkboxAnt.IsChecked = false;
                chkboxDax.IsChecked = false;
                gridDisplayPanel.Visibility = Visibility.Visible;
            }
            else
            {
                gridDisplayPanel.Visibility = Visibility.Hidden;
                if (AreAllMenusOff())
                {
                    StopMenuTimer();
                }
            }
        }

        private void chkboxDax_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (chkboxDax.IsChecked == true)
            {
                chkboxBand.IsChecked = false;
                chkboxRXTX.IsChecked = false;
                chkboxAnt.IsChecked = false;
                chkboxDisplay.IsChecked = false;
                gridDAXPanel.Visibility = Visibility.Visible;
            }
            else
            {
                gridDAXPanel.Visibility = Visibility.Hidden;
                if (AreAllMenusOff())
                {
                    StopMenuTimer();
                }
            }
        }

        /// <summary>
        /// The timer is held while the pointer is over a menu button and restarted on leave, so
        /// menus close 4 s after the pointer goes.
        /// </summary>
        private void chkboxMenu_MouseEnter(object sender, MouseEventArgs e)
        {
            StopMenuTimer();
        }

        private void chkboxMenu_MouseLeave(object sender, MouseEventArgs e)
        {
            ResetMenuTimer();
        }

        /// <summary>
        /// Moves the left indicators to a 65 px left margin while the pan menu shows and to 5 px
        /// when it is closed, then restacks them vertically. Only the left side is touched because
        /// the menu sits on that side.
        /// </summary>
        private void chkboxClosePanMenu_Click(object sender, RoutedEventArgs e)
        {
            // Shift the off screen indicators on the left side depending on whether
            // the pan menu covers them up.
            foreach (SliceOffScreenView soiv in gridSliceOffScreen.Children)
            {
                if (soiv.IsVisible && soiv.VisualState == SliceVisualState.OffScreenLeft)
                {
                    var margin = soiv.OffScreenIndicatorLeft.Margin;
                    if (chkboxClosePanMenu.IsChecked == false)
                    {
                        soiv.OffScreenIndicatorLeft.Margin = new Thickness(65, margin.Top, margin.Right, margin.Bottom);
                    }
                    else
                    {
                        soiv.OffScreenIndicatorLeft.Margin = new Thickness(5, margin.Top, margin.Right, margin.Bottom);
                    }
                }

            }
            // Recalculate the offsets for the off screen indicators for the left side
            // but since slice cannot move then we do not need to run the right size.
            _updateOffScreenMarginsLeft();
        }

        #endregion

        #region Popout Code

        public bool InPopout
        {
            get { return _inPopout; }
            set { _inPopout = value; }
        }

        /// <summary>
        /// True only while PopoutButton_Click is moving the pan back into the main window.
        /// </summary>
        public bool IsPoppingIn { get; private set; }
        
        
        /// <summary>
        /// The toggle state decides the direction: checked moves the pan out, unchecked brings it
        /// back.
        /// </summary>
        private void PopoutButton_Click(object sender, RoutedEventArgs e)
        {
            if (PopoutButton.IsChecked == true)
            {
                MovePanToPopoutWindow();
            }
            else
            {
                IsPoppingIn = true;
                MovePanToMainWindow();
                IsPoppingIn = false;
            }
        }

        bool _inPopout = false;

        /// <summary>
        /// The tile is removed from the main window's tiles and its Content cleared, so this
        /// control has no parent before PopOutWindowPan hosts it. A WPF element can have only one
        /// parent. When the removal throws, nothing else is moved.
        /// </summary>
        public void MovePanToPopoutWindow()
        {
            _inPopout = true;

            var pan = this.FindParent<Tile>();

            if (_mainWindow == null)
            {
                var xamTilesControl = this.FindParent<XamTilesControl>();
                _mainWindow = xamTilesControl.FindParent<MainWindow>();
            }

            try
            {
                _mainWindow.xamTilesPanadapters.Items.Remove(pan);
            }
            catch (Exception)
            {
                return;
            }

            // Make sure there's no control inside of the one being pulled out...            
            pan.Content = null;

            
            _popOutWindow = new PopOutWindowPan(this, _mainViewModel);

            
            _mainWindow.AddPopoutPanWindow(_popOutWindow);

            // A minimized popout window is restored before it is shown and focused.
            if (_popOutWindow.WindowState == WindowState.Minimized)
            {
                _popOutWindow.WindowState = WindowState.Normal;
            }

            _popOutWindow.Visibility = Visibility.Visible;
            _popOutWindow.Focus();
            PopoutButton.IsChecked = true;
            if (_panViewModel != null)
                _panViewModel.PopoutButtonVisibility = Visibility.Visible;

            
            
            PopoutButton.Margin = new Thickness(0, 8.219, 43, 3.663);
            _mainWindow.UpdatePopoutButtonVisibility();
        }

        /// <summary>
        /// Puts the pan back in the main window's tiles, closes the popout window and restores the
        /// button margin used in the main window.
        /// </summary>
        void MovePanToMainWindow()
        {
            if (_mainWindow == null)
            {
                var xamTilesControl = this.FindParent<XamTilesControl>();
                _mainWindow = xamTilesControl.FindParent<MainWindow>();
            }

            if (_mainWindow == null) return;

            _inPopout = false;

            _mainWindow.ReaddPopoutPan(this);
            _mainWindow.RemovePopoutPanWindow(_popOutWindow);
            _popOutWindow.Close();

            PopoutButton.Margin = new Thickness(0, 8.219, 31.146, 3.663);
            _mainWindow.UpdatePopoutButtonVisibility();
        }

        #endregion

        #region Slider Events

        /// <summary>
        /// Integer division gives one unit per 120-delta notch. Wheel deltas smaller than 120 add
        /// nothing.
        /// </summary>
        private void Slider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            (sender as Slider).Value += e.Delta / 120;
            e.Handled = true;
        }

        /// <summary>
        /// While the pointer is over a slider the main view model is told to ignore the wheel, so
        /// the slider handler alone uses it.
        /// </summary>
        private void Slider_MouseEnter(object sender, MouseEventArgs e)
        {
            _mainViewModel.IgnoreMouseWheel = true;
        }

        private void Slider_MouseLeave(object sender, MouseEventArgs e)
        {
            _mainViewModel.IgnoreMouseWheel = false;
        }

        /// <summary>
        /// Same notch count as the other sliders, multiplied by the view model's RF gain step.
        /// </summary>
        private void sliderRFGain_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            (sender as Slider).Value += (e.Delta / 120) * _panViewModel.RFGainStep;
            e.Handled = true;
        }

        #endregion
    }
}
