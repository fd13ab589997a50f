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
        private PanafallViewModel? _panViewModel;
        private SliceViewModel? _sliceViewModel;
        private MainViewModel? _mainViewModel;

        public SliceViewModel? SliceViewModel => this._sliceViewModel;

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
                        if (parent == null)
                            break;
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

        private double _mouseX = double.NaN;
        private double _mouseY = double.NaN;
        private double _filtXBasis = double.NaN;
        private double _filtCutBasis = double.NaN;
        private bool _closing;
        private SliceFilterWidgetView.DragMode _dragMode;
        private SliceVisualState _visualState = SliceVisualState.OnScreenInfoLeft;

        public SliceFilterWidgetView(MainViewModel mainViewModel, PanafallViewModel panViewModel, SliceViewModel sliceViewModel)
        {
            InitializeComponent();
            
            this._mainViewModel = mainViewModel;
            this._panViewModel = panViewModel;
            this._panViewModel.PropertyChanged += new PropertyChangedEventHandler(this.PanViewModel_PropertyChanged);
            this._sliceViewModel = sliceViewModel;
            this.DataContext = sliceViewModel;
            this._sliceViewModel.PropertyChanged += new PropertyChangedEventHandler(this.SliceViewModel_PropertyChanged);
            this.UpdatePosition();
            this.FilterWidget.MouseLeftButtonDown += new MouseButtonEventHandler(this.FilterWidget_MouseLeftButtonDown);
            this.FilterWidget.MouseLeftButtonUp += new MouseButtonEventHandler(this.FilterWidget_MouseLeftButtonUp);
            this.FilterWidget.MouseMove += new MouseEventHandler(this.FilterWidget_MouseMove);
            this.FilterWidget.MouseLeave += new MouseEventHandler(this.FilterWidget_MouseLeave);
            this.HorizontalAlignment = HorizontalAlignment.Left;
            this.Loaded += new RoutedEventHandler(this.SliceFilterWidgetView_Loaded);
        }

        private void FilterWidget_MouseLeave(object sender, MouseEventArgs e)
        {
            // Reset cursor when leaving the control
            Mouse.OverrideCursor = null;
        }

        private void SliceFilterWidgetView_Loaded(object sender, RoutedEventArgs e)
        {
            this.UpdatePosition();
            this.Loaded -= new RoutedEventHandler(this.SliceFilterWidgetView_Loaded);
        }

        public bool MatchViewModel(SliceViewModel sliceViewModel)
        {
            return sliceViewModel == this._sliceViewModel;
        }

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
            this.Dispatcher.BeginInvoke((Delegate)(() => this.PanViewModelPropertyChanged(e.PropertyName)));
        }

        private void PanViewModelPropertyChanged(string propertyName)
        {
            string str = propertyName;
            if (!(str == "Bandwidth") && !(str == "CenterFreq") && !(str == "PanWidth") || this._sliceViewModel == null || this._sliceViewModel.IgnorePanCenterFreqChanges)
                return;
            this.UpdatePosition();
        }

        private void SliceViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;
            if (propertyName == "Freq" || propertyName == "VisualState" || propertyName == "RITOn" || propertyName == "RITFreq" || (propertyName == "RTTYMark" || propertyName == "RTTYShift") || propertyName == "DIGOffset")
                this.Dispatcher.BeginInvoke((Delegate)(() => this.SliceViewModelPropertyChanged(e.PropertyName)));
        }

        private void SliceViewModelPropertyChanged(string propertyName)
        {
            if (this._sliceViewModel == null)
                return;
            string str = propertyName;
            if (!(str == "Freq"))
            {
                if (!(str == "VisualState"))
                {
                    if (!(str == "RITOn") && !(str == "RITFreq") && !(str == "RTTYMark") && !(str == "RTTYShift") && !(str == "DIGOffset"))
                        return;
                    this.UpdatePosition();
                    return;
                }
                this.VisualState = this._sliceViewModel.VisualState;
            }
            else
                this.UpdatePosition();
        }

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
                    this._filtCutBasis = (double)this._sliceViewModel.FilterLow;
                    break;
                case < 86.0:
                    this._dragMode = SliceFilterWidgetView.DragMode.AdjustFilterMid;
                    this._filtCutBasis = (double)this._sliceViewModel.FilterHigh - (double)this._sliceViewModel.FilterLow;
                    break;
                default:
                    this._dragMode = SliceFilterWidgetView.DragMode.AdjustFilterHighCut;
                    this._filtCutBasis = (double)this._sliceViewModel.FilterHigh;
                    break;
            }

            Mouse.Capture(this.FilterWidget);
            e.Handled = true;
        }


        private void FilterWidget_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Mouse.Capture(null);
            this._dragMode = SliceFilterWidgetView.DragMode.None;
            this._mouseX = double.NaN;
            this._filtXBasis = double.NaN;
            this._filtCutBasis = double.NaN;
            e.Handled = true;
        }

        private void FilterWidget_MouseMove(object sender, MouseEventArgs e)
        {
            if (this._sliceViewModel == null)
                return;
            Point position = e.GetPosition(this.FilterWidget);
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
            double num1 = position.X - this._mouseX;
            double num2 = position.Y - this._mouseY;
            if (num1 == 0.0 && num2 == 0.0)
            {
                e.Handled = true;
            }
            else
            {
                int num3 = this._sliceViewModel.FilterLow;
                int num4 = this._sliceViewModel.FilterHigh;
                int num5 = 10;
                int num6 = num4 - num3;
                if (num6 > 5000)
                {
                    num5 = 100;
                }
                switch (this._dragMode)
                {
                    case SliceFilterWidgetView.DragMode.AdjustFilterLowCut:
                        if (this._sliceViewModel.DemodMode == "FM" || this._sliceViewModel.DemodMode == "NFM")
                            return;
                        num3 += (int)((double)num1 * (double)num5);
                        switch (this._sliceViewModel.DemodMode)
                        {
                            case "USB":
                            case "DIGU":
                            case "FDVU":
                                if (num3 < 0)
                                {
                                    num3 = 0;
                                    break;
                                }
                                break;
                        }
                        break;
                    case SliceFilterWidgetView.DragMode.AdjustFilterMid:
                        num3 += (int)((double)num2 * (double)num5);
                        num4 -= (int)((double)num2 * (double)num5);
                        num3 += (int)((double)num1 * (double)num5);
                        num4 += (int)((double)num1 * (double)num5);
                        switch (this._sliceViewModel.DemodMode)
                        {
                            case "USB":
                            case "DIGU":
                            case "FDVU":
                                if (num3 < 0)
                                {
                                    num4 += -num3;
                                    num3 = 0;
                                    break;
                                }
                                break;
                            case "LSB":
                            case "DIGL":
                            case "FDVL":
                                if (num4 > 0)
                                {
                                    num3 -= num4;
                                    num4 = 0;
                                    break;
                                }
                                break;
                        }
                        break;
                    case SliceFilterWidgetView.DragMode.AdjustFilterHighCut:
                        if (this._sliceViewModel.DemodMode == "FM" || this._sliceViewModel.DemodMode == "NFM")
                            return;
                        num4 += (int)((double)num1 * (double)num5);
                        switch (this._sliceViewModel.DemodMode)
                        {
                            case "LSB":
                            case "DIGL":
                            case "FDVL":
                                if (num4 > 0)
                                    num4 = 0;
                                break;
                        }
                        break;
                }
                switch (this._sliceViewModel.DemodMode)
                {
                    case "LSB":
                    case "DIGL":
                    case "FDVL":
                        if (num4 > 0)
                        {
                            num3 = Math.Max(-12000, num3 + -num4);
                            num4 = 0;
                        }
                        if (num3 < -12000)
                        {
                            num4 = Math.Min(0, num4 - (num3 - -12000));
                            num3 = -12000;
                            break;
                        }
                        break;
                    case "DSB":
                    case "DFM":
                    case "SAM":
                    case "AME":
                    case "DSTR":
                    case "AM":
                        if (num3 < -12000)
                        {
                            num4 = Math.Min(12000, num4 - (num3 - -12000));
                            num3 = -12000;
                        }
                        if (num3 > -50)
                        {
                            num4 = Math.Min(12000, num4 - (num3 - -50));
                            num3 = -50;
                        }
                        if (num4 > 12000)
                        {
                            num3 = Math.Max(-12000, num3 - (num4 - 12000));
                            num4 = 12000;
                        }
                        if (num4 < 50)
                        {
                            num3 = Math.Max(-12000, num3 - (num4 - 50));
                            num4 = 50;
                            break;
                        }
                        break;
                    case "RTTY":
                        int rttyMark = this._sliceViewModel.RTTYMark;
                        int num7 = -12000 + this._sliceViewModel.RTTYMark;
                        if (num3 < num7)
                            num3 = num7;
                        if (num4 > rttyMark)
                            num4 = rttyMark;
                        int num8 = 50;
                        int num9 = -(50 + this._sliceViewModel.RTTYShift);
                        if (num3 > num9)
                            num3 = num9;
                        if (num4 < num8)
                            num4 = num8;
                        break;
                    case "CW":
                        if (num3 < -12000)
                        {
                            num4 = Math.Min(12000, num4 - (num3 - -12000));
                            num3 = -12000;
                        }
                        if (num4 <= 12000)
                            break;

                        num3 = Math.Max(-12000, num3 - (num4 - 12000));
                        num4 = 12000;
                        break;
                    case "NFM":
                    case "FM":
                        return;
                    default:
                        if (num3 < 0)
                        {
                            num4 = Math.Min(12000, num4 + -num3);
                            num3 = 0;
                        }
                        if (num4 > 12000)
                        {
                            num3 = Math.Max(0, num3 - (num4 - 12000));
                            num4 = 12000;
                            break;
                        }
                        break;
                }
                if (num4 < num3 + 50)
                    num4 = num3 + 50;
                if (num3 > num4 - 50)
                    num3 = num4 - 50;
                this._sliceViewModel.UpdateFilter(num3, num4);
                this._mouseX = position.X;
                this._mouseY = position.Y;
                e.Handled = true;
            }
        }

        public void UpdatePosition()
        {
            if (this._sliceViewModel == null || this._panViewModel == null)
                return;
            double freq = this._sliceViewModel.Freq;
            if (this._sliceViewModel.RITOn)
                freq += (double)this._sliceViewModel.RITFreq * 1E-06;

            int val1 = (int)((freq - this._panViewModel.LowFreq) / this._panViewModel.Bandwidth * this._panViewModel.PanWidth);
            int num = (int)((double)val1 - this.ActualWidth / 2.0);
            if (this.Margin.Left == (double)num)
                return;

            this.Margin = new Thickness((double)num, 0.0, 0.0, 0.0);
        }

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
                return (PanafallView)null;
            }
        }

        private void UpdateVisualState(double offset)
        {
            PanafallViewModel? panViewModel = this._panViewModel;
            if (panViewModel == null)
                return;
            double num1 = 0.0;
            double panWidth = panViewModel.PanWidth;
            switch (this._visualState)
            {
                case SliceVisualState.OnScreenInfoLeft:
                    if (offset < num1)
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
                    if (!(offset >= num1))
                        break;
                    this.VisualState = SliceVisualState.OnScreenInfoLeft;
                    break;
                case SliceVisualState.OffScreenRight:
                    if (offset < num1)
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

        public void Close()
        {
            if (this._closing)
                return;
            this._closing = true;

            this.Dispatcher.BeginInvoke((Delegate)(() =>
            {
                Grid grid = this.FindParent<Grid>();
                if (grid == null)
                    return;
                grid.Children.Remove(this);
            }));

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

        private void SliceView_UpdateFreq(double freq, bool auto_pan)
        {
            SliceViewModel? svm = this._sliceViewModel;
            PanafallViewModel? pvm = this._panViewModel;
            if (svm == null || pvm == null)
                return;
            this.Dispatcher.BeginInvoke((Delegate)(() =>
            {
                if (auto_pan)
                    pvm.CenterFreq += freq - svm.Freq;
                svm.Freq = freq;
            }));
        }

        private void TriggerFilterWidget_MouseEnter(object sender, MouseEventArgs e)
        {
            PanafallViewModel? pvm = this._panViewModel;
            SliceViewModel? svm = this._sliceViewModel;
            if (pvm == null || svm == null)
                return;
            bool flag = false;
            if (pvm.PanSpotManager.IsSpotsEnabled)
            {
                double channelLowFreq = pvm.FreqToPixel(svm.Freq) - this.FilterWidget.ActualWidth / 2.0;
                double channelHighFreq = pvm.FreqToPixel(svm.Freq) + this.FilterWidget.ActualWidth / 2.0;
                flag = pvm.PanSpotManager.IsSpotInRangeForAnyLevel(channelLowFreq, channelHighFreq);
            }
            if (flag)
                return;
            VisualStateManager.GoToState(this, "FilterWidgetUnhide", false);
        }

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
