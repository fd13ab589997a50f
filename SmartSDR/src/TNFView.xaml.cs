/*
 * Draws one tuning notch filter as a rectangle on the panadapter and lets the mouse edit it. A
 * mostly horizontal drag moves its frequency, a mostly vertical drag changes its bandwidth.
 * Hovering shows the paired TNFFlag. The context menu toggles Permanent, sets Depth or deletes the
 * notch. As in TNFFlag, view-model property changes are queued onto the Dispatcher before
 * UpdateTNFView and UpdatePosition run. Close tears down the subscriptions, the flag, and
 * optionally the view model and model.
 */
using SmartSDR.ViewModels;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SmartSDR;

/// <summary>
/// Interaction logic for TNFView.xaml
/// </summary>
public partial class TNFView : UserControl
{
	#region Properties
	public TNFViewModel TNFViewModel { get { return _tnfViewModel; } }
	/// <summary>
	/// Returns 0 once Close has cleared the view model.
	/// </summary>
	public uint ID { get { return _tnfViewModel?.ID ?? 0; } }

	#endregion

	#region Private Properties
	PanafallViewModel _panViewModel;
	MainViewModel _mainViewModel;
	TNFViewModel _tnfViewModel;
	TNFFlag _tnfFlag;
	private RadioViewModel _rvm;
    private bool _closing;

	#endregion

	#region Constructor

	public TNFView(RadioViewModel rvm, PanafallViewModel panViewModel, TNFViewModel tnfViewModel, TNFFlag tnf_flag, MainViewModel mvm)
	{
		InitializeComponent();

		_panViewModel = panViewModel;
		// The panadapter and notch view models are dereferenced without checks, so the constructor
		// needs both non-null; the radio view model is optional.
		panViewModel.PropertyChanged += PanViewModel_PropertyChanged;

		_mainViewModel = mvm;

        _tnfViewModel = tnfViewModel;

		_tnfFlag = tnf_flag;

		if(rvm != null)
		{
			_rvm = rvm;
			rvm.PropertyChanged += RadioViewModel_PropertyChanged;
		}
		
		DataContext = tnfViewModel;
		tnfViewModel.PropertyChanged += TNFViewModel_PropertyChanged;

        MouseLeftButtonDown += TNFView_MouseLeftButtonDown;
		MouseLeftButtonUp += TNFView_MouseLeftButtonUp;
		MouseMove += TNFView_MouseMove;
		MouseLeave += TNFView_MouseLeave;

		HorizontalAlignment = HorizontalAlignment.Left;

		Loaded += TNFView_Loaded;
		ContextMenuClosing += TNFView_ContextMenuClosing;
    }

	private void TNFView_Loaded(object sender, RoutedEventArgs e)
	{
		TNFViewModel tvm = _tnfViewModel;
		if(tvm == null)
			return;

		PanafallViewModel pvm = _panViewModel;
		if(pvm == null)
			return;

		UpdatePosition();
		UpdateTNFView();

		// For a flashing notch the menu opens at load. With TempWidth 40 the offset is ±30 px,
		// opening to the left when the notch pixel plus the estimated 300 px menu width would pass
		// PanWidth.
		if(tvm.IsFlashing)
		{
			int TempWidth = 40; //visible len in pixels

			TnfContextMenu.PlacementTarget = rectTNF;
			if(pvm.FreqToPixel(tvm.Frequency) + _estimatedTnfContextMenuWidthPixels > pvm.PanWidth)
			{
				TnfContextMenu.HorizontalOffset = (-1) * ((TempWidth / 2) + 10);
			}
			else
			{
				TnfContextMenu.HorizontalOffset = (TempWidth / 2) + 10;
			}
			TnfContextMenu.IsOpen = true;
		}
	}

	private void TNFView_MouseLeave(object sender, MouseEventArgs e)
	{
		Mouse.OverrideCursor = null;

		if(_tnfFlag != null)
		{
			_tnfFlag.FlagVisible = false;
		}
	}

	/// <summary>
	/// close_viewmodel also closes the view model, passing close_model on; a repeated call does
	/// nothing.
	/// </summary>
	public void Close(bool close_viewmodel, bool close_model = false)
	{
        if (_closing)
            return;

        _closing = true;

		Dispatcher.BeginInvoke(() =>
        {
            TnfContextMenu.Visibility = Visibility.Hidden;

            if (Parent is Grid g)
                g.Children.Remove(this);
        });

		if (_tnfViewModel != null)
		{
			_tnfViewModel.PropertyChanged -= TNFViewModel_PropertyChanged;
			if (close_viewmodel)
				_tnfViewModel.Close(close_model);
			_tnfViewModel = null;

            // The mouse handlers are detached only when a view model was still attached.
            MouseLeftButtonDown -= TNFView_MouseLeftButtonDown;
			MouseLeftButtonUp -= TNFView_MouseLeftButtonUp;
            MouseMove -= TNFView_MouseMove;
            MouseLeave -= TNFView_MouseLeave;
        }

		if(_panViewModel != null)
		{
			_panViewModel.PropertyChanged -= PanViewModel_PropertyChanged;
			_panViewModel = null;
		}

		if(_rvm != null)
		{
			_rvm.PropertyChanged -= RadioViewModel_PropertyChanged;
			_rvm = null;
		}

		if (_tnfFlag != null)
		{
			_tnfFlag.Close();
			_tnfFlag = null;
		}
	}

    #endregion

    #region Private Methods

	private void TNFView_ContextMenuClosing(object sender, ContextMenuEventArgs e)
	{
		if (_mainViewModel != null)
		{
			_mainViewModel.FocusHelper.Hold(false);
		}
	}

    private void TNFViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case "Bandwidth":
            case "Frequency":
            case "Depth":
            case "Permanent":
				Dispatcher.BeginInvoke(() => TNFViewModelPropertyChanged(e.PropertyName));
                break;
        }
    }

	private void TNFViewModelPropertyChanged(string propertyName)
    {
        switch (propertyName)
        {
            case "Bandwidth":
            case "Frequency":
            case "Depth":
            case "Permanent":
                UpdateTNFView();
                UpdatePosition();
                break;
        }
    }

    private void PanViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case "Bandwidth":
            case "CenterFreq":
            case "PanWidth":
				Dispatcher.BeginInvoke(() => PanViewModelPropertyChanged(e.PropertyName));
                break;
        }
    }

	private void PanViewModelPropertyChanged(string propertyName)
    {
        switch (propertyName)
        {
            case "Bandwidth":
            case "CenterFreq":
            case "PanWidth":
                UpdateTNFView();
                UpdatePosition();
                break;
        }
    }

    private void RadioViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
		switch (e.PropertyName)
        {
			case "TNFEnabled":
				Dispatcher.BeginInvoke(() => RadioModelPropertyChanged(e.PropertyName));
				break;
		}
	}

    private void RadioModelPropertyChanged(string propertyName)
    {
		if(_rvm == null)
		{
			return;
		}

		switch (propertyName)
        {
			case "TNFEnabled":
				UpdateTNFView();
				break;
		}
    }

    private void TNFView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if(_tnfViewModel == null)
			return;

        // The start point is taken in the parent's coordinates, as MouseMove does. Mouse capture
        // keeps moves arriving after the pointer leaves the rectangle.
        Point curPos = e.GetPosition((IInputElement)Parent);

		_mouseX = curPos.X;
		_mouseY = curPos.Y;
		Mouse.Capture(this);

        e.Handled = true;
	}

	private void TNFView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		Mouse.Capture(null);
		_mouseX = double.NaN;

        e.Handled = true;
    }

	private double _mouseX = double.NaN, _mouseY = double.NaN;							//position of mouse in previous MouseMove event
    readonly Stopwatch _clickDetectStopWatch = new();
    private const int SINGLE_CLICK_TIME_MS = 500;
	/// <summary>
	/// Used only at load to decide which side the context menu opens on.
	/// </summary>
	private double _estimatedTnfContextMenuWidthPixels = 300.0;							// estimated context menu width pixels ~300

    private void TNFView_MouseMove(object sender, MouseEventArgs e)
    {
		TNFViewModel t = _tnfViewModel;
		PanafallViewModel p = _panViewModel;

		if (t == null || p == null)
			return;

		double cur_x = e.GetPosition((IInputElement)Parent).X;
		double cur_y = e.GetPosition((IInputElement)Parent).Y;

		// Any move over the notch, pressed or not, sets the cursor and shows the flag.
		Mouse.OverrideCursor = Cursors.ScrollAll;
		if(_tnfFlag != null)
		{
			_tnfFlag.FlagVisible = true;
		}

		if(e.LeftButton != MouseButtonState.Pressed)
		{
			e.Handled = true;
			return;
		}

		// Permanent notches cannot be dragged.
		if(t.Permanent)
		{
			e.Handled = true;
			return;
		}

		double dX = cur_x - _mouseX, dY = cur_y - _mouseY;

		if(dY == 0 && dX == 0)
		{
			e.Handled = true;
			return;
		}

		// If a drag did not start on this control the stored position is NaN; the comparison is
		// then false, the frequency branch's NaN check skips the update, and the position is
		// stored for the next move.
		if(Math.Abs(dY) > Math.Abs(dX))
		{
			// TNF Adjustment
			double bwD = 0.00001;
			// Each pixel changes width by 10 Hz, or 50 Hz once above 500 Hz. Dragging up widens
			// the notch: 0.0001 MHz with dY -3 gives 0.00013 (130 Hz). Results are clamped to 5
			// Hz–6 kHz.
			if(t.Bandwidth > 0.0005)
				bwD = 0.00005;
			double newValue = t.Bandwidth + (bwD * -dY);	// MHz;
			if(newValue < 0.000005)
				newValue = 0.000005;
			else if(newValue > 0.006)
				newValue = 0.006;
			
			if (!double.IsNaN(newValue))
			{
				t.Bandwidth = newValue;
				UpdateTNFView();
				UpdatePosition();
			}
		}
		else
		{
			// Freq Adjustment
			double ppHz = p.PixelDeltaFrequency; // delta freq per pixel
			// Rounding to six decimals of MHz keeps the frequency at 1 Hz steps.
			double newFreq = Math.Round(t.Frequency + (ppHz * dX), 6);

			if (!double.IsNaN(newFreq))
			{
				t.Frequency = newFreq;
				UpdatePosition();
			}
		}

		// Storing the current point makes each delta relative to the last processed move.
		_mouseX = cur_x;
		_mouseY = cur_y;

		e.Handled = true;
	}

    public void UpdatePosition()
	{
		TNFViewModel t = _tnfViewModel;
		PanafallViewModel p = _panViewModel;

        if (t == null || p == null)
			return;

		double pixelFreq = (int)((t.Frequency - p.LowFreq) / p.Bandwidth * p.PanWidth);
		double TNFWidth = p.PanWidth * t.Bandwidth / p.Bandwidth;

		// Centres the rectangle on the notch: a 250 px centre with 10 px width gives margin 245.
		pixelFreq = (int)(pixelFreq - (int)((double)(TNFWidth / 2.0)));

        if(Margin.Left != pixelFreq)
			Margin = new(pixelFreq, 0, 0, 0);
	}

	// Sizes the notch to its bandwidth on the pan, shades it by depth and colours it
	// white (TNFs off), green (permanent) or yellow.
	public void UpdateTNFView()
	{
		TNFViewModel t = _tnfViewModel;
		PanafallViewModel p = _panViewModel;

		// The Bandwidth check prevents division by zero.
		if (t == null || p == null || p.Bandwidth <= 0)
			return;

		// Width never drops below 1 px. Menu depths 1–3 give opacity 0.2, 0.4 and 0.6.
		Width = Math.Max(1, p.PanWidth * t.Bandwidth / p.Bandwidth);
		rectTNF.Opacity = 0.2 * t.Depth;

		// Unlike the flag, a missing radio view model does not block colouring; it falls through
		// to green or yellow.
		string brush = _rvm != null && !_rvm.TNFEnabled ? "TNFWhite" : t.Permanent ? "TNFGreen" : "TNFYellow";
		rectTNF.Fill = (Brush)Resources[brush];
	}

	public void TNFView_permanentClick(object sender, RoutedEventArgs e)
	{
		TNFViewModel t = _tnfViewModel;
		if(t == null)
			return;

		// The redraw follows through the Permanent property-change handler.
		t.Permanent = !t.Permanent;
	}

	private void TNFView_CloseClick(object sender, RoutedEventArgs e)
	{
        // Releases the focus hold taken for the menu, then closes the view, view model and model.
        _mainViewModel.FocusHelper.Hold(false);

        Close(true, true);
	}

	public void TNFView_Depth1Click(object sender, RoutedEventArgs e)
	{
		TNFViewModel t = _tnfViewModel;
		if (t == null)
			return;

		t.Depth = 1;
		UpdateTNFView();
	}

	public void TNFView_Depth2Click(object sender, RoutedEventArgs e)
	{
		TNFViewModel t = _tnfViewModel;
		if (t == null)
			return;

		t.Depth = 2;
		UpdateTNFView();
	}

	public void TNFView_Depth3Click(object sender, RoutedEventArgs e)
	{
		TNFViewModel t = _tnfViewModel;
		if (t == null)
			return;

		t.Depth = 3;
		UpdateTNFView();
	}
	#endregion
}
