/*
 * A WPF control that draws a slice's filter passband over a panadapter and lets the user drag it
 * to change the filter's low and high cut. It listens to PropertyChanged on the pan and slice view
 * models and queues the relevant changes onto its dispatcher. Those changes either re-centre the
 * control by setting its left margin from the slice frequency or switch its visual state. A
 * left-button press picks a drag mode from the press position and captures the mouse. Each later
 * move turns the pixel delta into Hz, clamps it to limits for the demodulation mode and sends the
 * result to UpdateFilter. Close detaches every handler, nulls the pan and slice view models and
 * queues removal from the parent Grid.
 */
using SmartSDR.Utils.Wpf;
using SmartSDR.ViewModels;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace SmartSDR.UserControls
{
    public partial class SliceFilterWidgetView : UserControl, IComponentConnector
    {
        /// <summary>
        /// The pan and slice view models are nulled by Close, so every handler reads them through a
        /// null check; the main view model is kept.
        /// </summary>
        private PanafallViewModel? _panViewModel;
        private SliceViewModel? _sliceViewModel;
        private MainViewModel? _mainViewModel;

        /// <summary>
        /// Null once Close has run.
        /// </summary>
        public SliceViewModel? SliceViewModel => this._sliceViewModel;

        /// <summary>
        /// Stores the state and plays the matching WPF visual state; both OnScreenInfo values use
        /// the "OnScreenInfoLeft" state, and OffScreenLeft picks one of two states from the
        /// enclosing PanafallView's close-pan-menu checkbox.
        /// </summary>
        public SliceVisualState VisualState
        {
            get => this._visualState;
            set
            {
                this._visualState = value;
                switch (this._visualState)
                {
                    case SliceVisualState.OnScreenInfoLeft:
                    case SliceVisualState.OnScreenInfoRight:
                        VisualStateManager.GoToState(this, "OnScreenInfoLeft", true);
                        break;
                    case SliceVisualState.OffScreenLeft:
                        PanafallView? parent = this.PanView;
                        // With no PanafallView ancestor the new value is stored but no state
                        // transition is played.
                        if (parent == null)
                            break;
                        // IsChecked is nullable; a null (indeterminate) value counts as unchecked
                        // and selects the menu-open state.
                        if (parent.chkboxClosePanMenu.IsChecked.GetValueOrDefault())
                        {
                            VisualStateManager.GoToState(this, "OffScreenLeftMenuClosed", true);
                            break;
                        }
                        VisualStateManager.GoToState(this, "OffScreenLeftMenuOpen", true);
                        break;
                    case SliceVisualState.OffScreenRight:
                        VisualStateManager.GoToState(this, "OffScreenRight", true);
                        break;
                }
            }
        }

        public void UpdateOffScreenYIndex(int index)
        {
        }

        /// <summary>
        /// Last pointer position in FilterWidget coordinates; each drag step measures its delta
        /// from here, and NaN means no drag is in progress.
        /// </summary>
        private double _mouseX = double.NaN;
        private double _mouseY = double.NaN;
        /// <summary>
        /// Press position and the filter value at press time (low cut, width or high cut, by drag
        /// mode); set on button down and reset to NaN on button up.
        /// </summary>
        private double _filtXBasis = double.NaN;
        private double _filtCutBasis = double.NaN;
        /// <summary>
        /// Makes Close run its teardown only once.
        /// </summary>
        private bool _closing;
        private SliceFilterWidgetView.DragMode _dragMode;
        private SliceVisualState _visualState = SliceVisualState.OnScreenInfoLeft;

        /// <summary>
        /// InitializeComponent must run first so FilterWidget exists before handlers are attached;
        /// DataContext is the slice, so XAML bindings resolve against it.
        /// </summary>
        public SliceFilterWidgetView(MainViewModel mainViewModel, PanafallViewModel panViewModel, SliceViewModel sliceViewModel)
        {
            InitializeComponent();
            
            this._mainViewModel = mainViewModel;
            this._panViewModel = panViewModel;
            this._panViewModel.PropertyChanged += new PropertyChangedEventHandler(this.PanViewModel_PropertyChanged);
            this._sliceViewModel = sliceViewModel;
            this.DataContext = sliceViewModel;
            this._sliceViewModel.PropertyChanged += new PropertyChangedEventHandler(this.SliceViewModel_PropertyChanged);
            // ActualWidth is still 0 before layout, so this first pass puts the left edge at the
            // slice frequency; the Loaded handler re-centres it with the real width.
            this.UpdatePosition();
            this.FilterWidget.MouseLeftButtonDown += new MouseButtonEventHandler(this.FilterWidget_MouseLeftButtonDown);
            this.FilterWidget.MouseLeftButtonUp += new MouseButtonEventHandler(this.FilterWidget_MouseLeftButtonUp);
            this.FilterWidget.MouseMove += new MouseEventHandler(this.FilterWidget_MouseMove);
            this.FilterWidget.MouseLeave += new MouseEventHandler(this.FilterWidget_MouseLeave);
            // Left alignment makes Margin.Left an absolute x offset inside the parent, which is
            // how UpdatePosition places the control.
            this.HorizontalAlignment = HorizontalAlignment.Left;
            this.Loaded += new RoutedEventHandler(this.SliceFilterWidgetView_Loaded);
        }

        private void FilterWidget_MouseLeave(object sender, MouseEventArgs e)
        {
            // Reset cursor when leaving the control
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Runs only once: it repositions with the laid-out ActualWidth and then detaches itself.
        /// </summary>
        private void SliceFilterWidgetView_Loaded(object sender, RoutedEventArgs e)
        {
            this.UpdatePosition();
            this.Loaded -= new RoutedEventHandler(this.SliceFilterWidgetView_Loaded);
        }

        public bool MatchViewModel(SliceViewModel sliceViewModel)
        {
            // Reference comparison; a closed control has a null slice and matches no non-null view
            // model.
            return sliceViewModel == this._sliceViewModel;
        }

        /// <summary>
        /// Marks the slice active and makes it the main view model's active slice; the second step
        /// is skipped if there is no main view model.
        /// </summary>
        private void SetActive()
        {
            if (this._sliceViewModel == null)
                return;
            this._sliceViewModel.Active = true;
            if (this._mainViewModel == null)
                return;
            this._mainViewModel.ActiveSlice = this._sliceViewModel;
        }

        private void PanViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;
            if (!(propertyName == "Bandwidth") && !(propertyName == "CenterFreq") && !(propertyName == "PanWidth"))
                return;
            // The event args are captured and the update is queued with BeginInvoke, so the
            // reposition runs later on this control's dispatcher thread.
            this.Dispatcher.BeginInvoke(() => this.PanViewModelPropertyChanged(e.PropertyName));
        }

        private void PanViewModelPropertyChanged(string propertyName)
        {
            // The name check is repeated on the dispatcher; a slice flagged
            // IgnorePanCenterFreqChanges is not moved by pan changes.
            if (!(propertyName == "Bandwidth") && !(propertyName == "CenterFreq") && !(propertyName == "PanWidth") || this._sliceViewModel == null || this._sliceViewModel.IgnorePanCenterFreqChanges)
                return;
            this.UpdatePosition();
        }

        private void SliceViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;
            // Only frequency, offset and visual state properties reach the dispatcher; other slice
            // changes are dropped here.
            if (propertyName == "Freq" || propertyName == "VisualState" || propertyName == "RITOn" || propertyName == "RITFreq" || (propertyName == "RTTYMark" || propertyName == "RTTYShift") || propertyName == "DIGOffset")
                this.Dispatcher.BeginInvoke(() => this.SliceViewModelPropertyChanged(e.PropertyName));
        }

        /// <summary>
        /// Frequency, RIT and RTTY/DIG offset changes reposition the control; VisualState is copied
        /// into this.VisualState, whose setter plays the transition.
        /// </summary>
        private void SliceViewModelPropertyChanged(string propertyName)
        {
            if (this._sliceViewModel == null)
                return;
            if (!(propertyName == "Freq"))
            {
                if (!(propertyName == "VisualState"))
                {
                    if (!(propertyName == "RITOn") && !(propertyName == "RITFreq") && !(propertyName == "RTTYMark") && !(propertyName == "RTTYShift") && !(propertyName == "DIGOffset"))
                        return;
                    this.UpdatePosition();
                    return;
                }
                this.VisualState = this._sliceViewModel.VisualState;
            }
            else
                this.UpdatePosition();
        }

        /// <summary>
        /// Picks the drag mode from the press x in FilterWidget pixels: below 35 drags the low cut,
        /// 35 to under 86 moves the whole passband, 86 and above drags the high cut. A press at
        /// x=50 on a 100..2800 Hz filter chooses AdjustFilterMid and records a basis width of 2700.
        /// </summary>
        private void FilterWidget_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            this.SetActive();

            Point position = e.GetPosition(this.FilterWidget);
            this._mouseX = position.X;
            this._mouseY = position.Y;
            this._filtXBasis = this._mouseX;

            switch (this._mouseX)
            {
                case < 35.0:
                    this._dragMode = SliceFilterWidgetView.DragMode.AdjustFilterLowCut;
                    this._filtCutBasis = this._sliceViewModel.FilterLow;
                    break;
                case < 86.0:
                    this._dragMode = SliceFilterWidgetView.DragMode.AdjustFilterMid;
                    this._filtCutBasis = this._sliceViewModel.FilterHigh - this._sliceViewModel.FilterLow;
                    break;
                default:
                    this._dragMode = SliceFilterWidgetView.DragMode.AdjustFilterHighCut;
                    this._filtCutBasis = this._sliceViewModel.FilterHigh;
                    break;
            }

            // Capture keeps move and up events coming to FilterWidget while the pointer is outside
            // it during a drag.
            Mouse.Capture(this.FilterWidget);
            e.Handled = true;
        }


        private void FilterWidget_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing capture and returning to DragMode.None ends the drag; later moves only
            // update the hover cursor.
            Mouse.Capture(null);
            this._dragMode = SliceFilterWidgetView.DragMode.None;
            this._mouseX = double.NaN;
            this._filtXBasis = double.NaN;
            this._filtCutBasis = double.NaN;
            e.Handled = true;
        }

        /// <summary>
        /// When no drag is active, this only sets a hover cursor. During a drag, it turns the
        /// pointer delta into new filter edges, clamps them and applies them.
        /// </summary>
        private void FilterWidget_MouseMove(object sender, MouseEventArgs e)
        {
            if (this._sliceViewModel == null)
                return;
            Point position = e.GetPosition(this.FilterWidget);
            // The hover zones use the same 35/86 pixel limits as the press handler; FM and NFM get
            // no resize cursor.
            if (this._dragMode == SliceFilterWidgetView.DragMode.None && !(this._sliceViewModel.DemodMode == "FM") && !(this._sliceViewModel.DemodMode == "NFM"))
            {
                switch (position.X)
                {
                    case < 35.0:
                        Mouse.OverrideCursor = Cursors.ScrollW;
                        break;
                    case < 86.0: 
                        Mouse.OverrideCursor = Cursors.ScrollAll;
                        break;
                    default: 
                        Mouse.OverrideCursor = Cursors.ScrollE;
                        break;
                }
            }
            if (this._dragMode == SliceFilterWidgetView.DragMode.None)
                return;
            double dx = position.X - this._mouseX;
            double dy = position.Y - this._mouseY;
            // A move with no delta changes nothing but is still marked handled.
            if (dx == 0.0 && dy == 0.0)
            {
                e.Handled = true;
            }
            else
            {
                int low = this._sliceViewModel.FilterLow;
                int high = this._sliceViewModel.FilterHigh;
                // The scale is 10 Hz per pixel, or 100 Hz per pixel once the passband is wider
                // than 5000 Hz. For example, a 3 px move of a 2700 Hz filter shifts an edge by 30
                // Hz.
                int hzPerPixel = 10;
                int width = high - low;
                if (width > 5000)
                {
                    hzPerPixel = 100;
                }
                switch (this._dragMode)
                {
                    case SliceFilterWidgetView.DragMode.AdjustFilterLowCut:
                        if (this._sliceViewModel.DemodMode == "FM" || this._sliceViewModel.DemodMode == "NFM")
                            return;
                        // The cast truncates toward zero, so a 0.05 px move at 10 Hz/px adds
                        // nothing; _mouseX is still rebased at the end of the handler.
                        low += (int)(dx * hzPerPixel);
                        switch (this._sliceViewModel.DemodMode)
                        {
                            case "USB":
                            case "DIGU":
                            case "FDVU":
                                // For upper-sideband style modes, the low cut cannot cross below 0
                                // Hz.
                                if (low < 0)
                                {
                                    low = 0;
                                    break;
                                }
                                break;
                        }
                        break;
                    // A vertical move widens or narrows the passband about its centre, and a
                    // horizontal move shifts it. dy=2 at 10 Hz/px turns 100..2800 into 120..2780,
                    // and moving down narrows it.
                    case SliceFilterWidgetView.DragMode.AdjustFilterMid:
                        low += (int)(dy * hzPerPixel);
                        high -= (int)(dy * hzPerPixel);
                        low += (int)(dx * hzPerPixel);
                        high += (int)(dx * hzPerPixel);
                        switch (this._sliceViewModel.DemodMode)
                        {
                            case "USB":
                            case "DIGU":
                            case "FDVU":
                                if (low < 0)
                                {
                                    // The whole passband is shifted up instead of clipped, so its
                                    // width is kept: -30..2670 becomes 0..2700.
                                    high += -low;
                                    low = 0;
                                    break;
                                }
                                break;
                            case "LSB":
                            case "DIGL":
                            case "FDVL":
                                if (high > 0)
                                {
                                    // This mirrors the upper-sideband case: the passband shifts
                                    // down so the high cut ends at 0 Hz.
                                    low -= high;
                                    high = 0;
                                    break;
                                }
                                break;
                        }
                        break;
                    case SliceFilterWidgetView.DragMode.AdjustFilterHighCut:
                        if (this._sliceViewModel.DemodMode == "FM" || this._sliceViewModel.DemodMode == "NFM")
                            return;
                        high += (int)(dx * hzPerPixel);
                        switch (this._sliceViewModel.DemodMode)
                        {
                            case "LSB":
                            case "DIGL":
                            case "FDVL":
                                if (high > 0)
                                    high = 0;
                                break;
                        }
                        break;
                }
                // A second pass applies limits for the whole mode. Most cases clamp one edge and
                // shift the other edge by the same amount, so the width is kept unless that edge
                // also hits a limit.
                switch (this._sliceViewModel.DemodMode)
                {
                    case "LSB":
                    case "DIGL":
                    case "FDVL":
                        if (high > 0)
                        {
                            // Lower sideband stays within -12000..0 Hz. A passband of
                            // -12100..-9400 becomes -12000..-9300.
                            low = Math.Max(-12000, low + -high);
                            high = 0;
                        }
                        if (low < -12000)
                        {
                            high = Math.Min(0, high - (low - -12000));
                            low = -12000;
                            break;
                        }
                        break;
                    // AM-type modes need low within -12000..-50 and high within 50..12000, so the
                    // passband always straddles the carrier. For example, -30..3000 shifts to
                    // -50..2980.
                    case "DSB":
                    case "DFM":
                    case "SAM":
                    case "AME":
                    case "DSTR":
                    case "AM":
                        if (low < -12000)
                        {
                            high = Math.Min(12000, high - (low - -12000));
                            low = -12000;
                        }
                        if (low > -50)
                        {
                            high = Math.Min(12000, high - (low - -50));
                            low = -50;
                        }
                        if (high > 12000)
                        {
                            low = Math.Max(-12000, low - (high - 12000));
                            high = 12000;
                        }
                        if (high < 50)
                        {
                            low = Math.Max(-12000, low - (high - 50));
                            high = 50;
                            break;
                        }
                        break;
                    case "RTTY":
                        // RTTY clamps each edge on its own, without shifting the other. With mark
                        // 2125 and shift 170, low is kept in -9875..-220 and high in 50..2125.
                        int rttyMark = this._sliceViewModel.RTTYMark;
                        int minLow = -12000 + this._sliceViewModel.RTTYMark;
                        if (low < minLow)
                            low = minLow;
                        if (high > rttyMark)
                            high = rttyMark;
                        int minHigh = 50;
                        int maxLow = -(50 + this._sliceViewModel.RTTYShift);
                        if (low > maxLow)
                            low = maxLow;
                        if (high < minHigh)
                            high = minHigh;
                        break;
                    case "CW":
                        // CW only keeps both edges within ±12000 Hz, shifting the opposite edge to
                        // keep the width.
                        if (low < -12000)
                        {
                            high = Math.Min(12000, high - (low - -12000));
                            low = -12000;
                        }
                        if (high <= 12000)
                            break;

                        low = Math.Max(-12000, low - (high - 12000));
                        high = 12000;
                        break;
                    case "NFM":
                    case "FM":
                        // FM and NFM return here without calling UpdateFilter, which also ends any
                        // centre drag.
                        return;
                    default:
                        // Any other mode, including USB, DIGU and FDVU, is kept within 0..12000
                        // Hz, with the passband shifted to keep its width.
                        if (low < 0)
                        {
                            high = Math.Min(12000, high + -low);
                            low = 0;
                        }
                        if (high > 12000)
                        {
                            low = Math.Max(0, low - (high - 12000));
                            high = 12000;
                            break;
                        }
                        break;
                }
                // The 50 Hz minimum width is applied last, after the mode limits, by raising the
                // high cut.
                if (high < low + 50)
                    high = low + 50;
                if (low > high - 50)
                    low = high - 50;
                this._sliceViewModel.UpdateFilter(low, high);
                // Rebasing the pointer position makes each move an increment from the previous
                // event rather than from the press point.
                this._mouseX = position.X;
                this._mouseY = position.Y;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Centres the control on the slice frequency, plus the RIT offset scaled by 1e-6 into
        /// Freq's units when RIT is on. With LowFreq 14.0, Bandwidth 0.2, PanWidth 1000 and freq
        /// 14.1, sliceX is 500; an ActualWidth of 120 gives a left margin of 440.
        /// </summary>
        public void UpdatePosition()
        {
            if (this._sliceViewModel == null || this._panViewModel == null)
                return;
            double freq = this._sliceViewModel.Freq;
            if (this._sliceViewModel.RITOn)
                freq += this._sliceViewModel.RITFreq * 1E-06;

            int sliceX = (int)((freq - this._panViewModel.LowFreq) / this._panViewModel.Bandwidth * this._panViewModel.PanWidth);
            int left = (int)(sliceX - this.ActualWidth / 2.0);
            // Leaves the margin alone when the rounded position is unchanged, which avoids a new
            // Thickness and another layout pass.
            if (this.Margin.Left == left)
                return;

            this.Margin = new Thickness(left, 0.0, 0.0, 0.0);
        }

        /// <summary>
        /// Walks the logical Parent chain to the nearest PanafallView and returns null if there is
        /// none.
        /// </summary>
        private PanafallView? PanView
        {
            get
            {
                FrameworkElement? parent = (FrameworkElement?)this.Parent;
                while (parent != null)
                {
                    if (parent is PanafallView panafallView)
                        return panafallView;
                    parent = (FrameworkElement?)parent.Parent;
                }
                return null;
            }
        }

        /// <summary>
        /// Moves between states by pixel offset: below 0 is OffScreenLeft, above PanWidth is
        /// OffScreenRight, and 0..PanWidth inclusive is OnScreenInfoLeft. The current state is
        /// assigned only when it changes; OnScreenInfoRight matches no case and is left as is.
        /// </summary>
        private void UpdateVisualState(double offset)
        {
            PanafallViewModel? panViewModel = this._panViewModel;
            if (panViewModel == null)
                return;
            double leftEdge = 0.0;
            double panWidth = panViewModel.PanWidth;
            switch (this._visualState)
            {
                case SliceVisualState.OnScreenInfoLeft:
                    if (offset < leftEdge)
                    {
                        this.VisualState = SliceVisualState.OffScreenLeft;
                        break;
                    }
                    if (!(offset > panWidth))
                        break;
                    this.VisualState = SliceVisualState.OffScreenRight;
                    break;
                case SliceVisualState.OffScreenLeft:
                    if (offset > panWidth)
                    {
                        this.VisualState = SliceVisualState.OffScreenRight;
                        break;
                    }
                    if (!(offset >= leftEdge))
                        break;
                    this.VisualState = SliceVisualState.OnScreenInfoLeft;
                    break;
                case SliceVisualState.OffScreenRight:
                    if (offset < leftEdge)
                    {
                        this.VisualState = SliceVisualState.OffScreenLeft;
                        break;
                    }
                    if (!(offset <= panWidth))
                        break;
                    this.VisualState = SliceVisualState.OnScreenInfoLeft;
                    break;
            }
        }

        /// <summary>
        /// Removal from the parent Grid is queued, while unsubscribing runs at once. Nulling the
        /// view models makes any dispatcher callbacks still queued return early.
        /// </summary>
        public void Close()
        {
            if (this._closing)
                return;
            this._closing = true;

            this.Dispatcher.BeginInvoke(() =>
            {
                Grid grid = this.FindParent<Grid>();
                if (grid == null)
                    return;
                grid.Children.Remove(this);
            });

            if (this._sliceViewModel != null)
            {
                this._sliceViewModel.PropertyChanged -= new PropertyChangedEventHandler(this.SliceViewModel_PropertyChanged);
                this._sliceViewModel = null;
            }

            if (this._panViewModel != null)
            {
                this._panViewModel.PropertyChanged -= new PropertyChangedEventHandler(this.PanViewModel_PropertyChanged);
                this._panViewModel = null;
            }

            this.FilterWidget.MouseLeftButtonDown -= new MouseButtonEventHandler(this.FilterWidget_MouseLeftButtonDown);
            this.FilterWidget.MouseLeftButtonUp -= new MouseButtonEventHandler(this.FilterWidget_MouseLeftButtonUp);
            this.FilterWidget.MouseMove -= new MouseEventHandler(this.FilterWidget_MouseMove);
            this.FilterWidget.MouseLeave -= new MouseEventHandler(this.FilterWidget_MouseLeave);
        }

        /// <summary>
        /// The locals captured here let the queued update run even if Close later nulls the fields.
        /// With auto_pan, the pan centre moves by the same delta first, so the slice keeps its
        /// screen position; tuning from 14.1 to 14.2 raises CenterFreq by 0.1.
        /// </summary>
        private void SliceView_UpdateFreq(double freq, bool auto_pan)
        {
            SliceViewModel? svm = this._sliceViewModel;
            PanafallViewModel? pvm = this._panViewModel;
            if (svm == null || pvm == null)
                return;
            this.Dispatcher.BeginInvoke(() =>
            {
                if (auto_pan)
                    pvm.CenterFreq += freq - svm.Freq;
                svm.Freq = freq;
            });
        }

        /// <summary>
        /// Un-hides the filter widget unless spots are enabled and one falls within the widget's
        /// span.
        /// </summary>
        private void TriggerFilterWidget_MouseEnter(object sender, MouseEventArgs e)
        {
            PanafallViewModel? pvm = this._panViewModel;
            SliceViewModel? svm = this._sliceViewModel;
            if (pvm == null || svm == null)
                return;
            bool flag = false;
            if (pvm.PanSpotManager.IsSpotsEnabled)
            {
                // Despite their names, these two values are pixel x positions: the widget's width
                // centred on the slice's pixel.
                double channelLowFreq = pvm.FreqToPixel(svm.Freq) - this.FilterWidget.ActualWidth / 2.0;
                double channelHighFreq = pvm.FreqToPixel(svm.Freq) + this.FilterWidget.ActualWidth / 2.0;
                flag = pvm.PanSpotManager.IsSpotInRangeForAnyLevel(channelLowFreq, channelHighFreq);
            }
            if (flag)
                return;
            VisualStateManager.GoToState(this, "FilterWidgetUnhide", false);
        }

        /// <summary>
        /// None means no drag is active; the press handler only assigns the three Adjust modes.
        /// </summary>
        private enum DragMode
        {
            None,
            TuneSlice,
            AdjustFilterHighCut,
            AdjustFilterLowCut,
            AdjustFilterMid,
        }
    }
}
