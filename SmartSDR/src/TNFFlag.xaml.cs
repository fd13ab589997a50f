/*
 * Draws the hover label for one tuning notch filter on the panadapter: the notch's frequency and
 * width as text, coloured by state, placed beside the notch. Property changes on the radio,
 * panadapter and notch view models are queued onto the Dispatcher, then refresh the text, colours
 * and visibility and recompute the left margin. The flag starts hidden and shows only while
 * FlagVisible is true. Close unhooks every subscription and removes the control from its parent
 * Grid.
 */
using SmartSDR.ViewModels;
using SmartSDR.Utils.Wpf;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SmartSDR;

/// <summary>
/// Interaction logic for TNFFlag.xaml
/// </summary>
public partial class TNFFlag : UserControl
{
	#region Properties

	public TNFViewModel TNFViewModel { get { return _tnfViewModel; } }

	#endregion

	#region Private Properties

	PanafallViewModel _panViewModel;
	TNFViewModel _tnfViewModel;
	RadioViewModel _rvm;

	bool _flagVisible;
    private bool _closing;

    #endregion

    #region Constructor

    public TNFFlag(RadioViewModel rvm, PanafallViewModel panViewModel, TNFViewModel tnfViewModel)
    {
        InitializeComponent();

        DataContext = _tnfViewModel;

		if(rvm != null)
		{
			_rvm = rvm;
			rvm.PropertyChanged += RadioViewModel_PropertyChanged;
		}

        if (panViewModel != null)
        {
            _panViewModel = panViewModel;
            panViewModel.PropertyChanged += PanViewModel_PropertyChanged;
        }

        if (tnfViewModel != null)
        {
            _tnfViewModel = tnfViewModel;
            tnfViewModel.PropertyChanged += TNFViewModel_PropertyChanged;
        }

        HorizontalAlignment = HorizontalAlignment.Left;
        // Hidden until FlagVisible is set true, so the label appears only on demand.
        Visibility = Visibility.Hidden;

        // Runs the first layout once the control is loaded, then unhooks itself so later Loaded
        // events do not reposition it again.
        Loaded += TNFFlagView_Loaded;
    }

    #endregion

    #region Public Methods

    public bool FlagVisible
	{
		get{return _flagVisible;}
		set
		{
			if(_flagVisible != value)
			{
				_flagVisible = value;
				UpdateTNFFlagView();
			}
		}
	}

    #endregion

    #region Private Methods

    private void TNFFlagView_Loaded(object sender, RoutedEventArgs e)
    {
        UpdatePosition();
        UpdateTNFFlagView();
        Loaded -= TNFFlagView_Loaded;
    }

    private void PanViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case "Bandwidth":
            case "CenterFreq":
            case "PanWidth":
				// BeginInvoke queues the refresh on the control's Dispatcher thread rather than
				// running it inside the change event. The queued method filters the same names
				// again.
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
                UpdateTNFFlagView();
                UpdatePosition();
                break;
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
            case "FlagVisible":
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
            case "FlagVisible":
                UpdateTNFFlagView();
                UpdatePosition();
                break;
        }
    }

    private void RadioViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
		switch (e.PropertyName)
        {
			case "TNFEnabled":
				Dispatcher.BeginInvoke(() => RadioViewModelPropertyChanged(e.PropertyName));
				break;
		}
	}

    private void RadioViewModelPropertyChanged(string propertyName)
    {
		// Queued callbacks can run after Close has cleared the field, so they must return early
		// here.
		if(_rvm == null)
		{
			return;
		}

		switch (propertyName)
        {
			case "TNFEnabled":
				UpdateTNFFlagView();
				break;
		}
    }

    public void UpdateTNFFlagView()
    {
        if (_tnfViewModel == null)
        {
            return;
        }

		// Example: Frequency 14.2 shows "14.200000 MHz"; Bandwidth is held in MHz, so 0.0001
		// becomes "100 Hz Wide".
		Frequency.Text = _tnfViewModel.Frequency.ToString("f6") + " MHz";
		double BandwidthHz = _tnfViewModel.Bandwidth * 1000000;
		Bandwidth.Text = BandwidthHz.ToString("f0") + " Hz Wide";


		// Without a radio view model the text still updates, but the colours and visibility are
		// left unchanged.
		if(_rvm == null)
		{
			return;
		}
		
		// Priority order: TNFs disabled gives white whatever Permanent says; otherwise a permanent
		// notch is green and any other notch is yellow.
		if(!_rvm.TNFEnabled)
		{
			LayoutRoot.Background = Resources["TNFWhiteBackground"] as SolidColorBrush;

			Title.Foreground = Resources["TNFWhiteForeground"] as SolidColorBrush;
			Frequency.Foreground = Resources["TNFWhiteForeground"] as SolidColorBrush;
			Bandwidth.Foreground = Resources["TNFWhiteForeground"] as SolidColorBrush;
		}
        else if(_tnfViewModel.Permanent)
        {
            LayoutRoot.Background = Resources["TNFGreenBackground"] as SolidColorBrush;

			Title.Foreground = Resources["TNFGreenForeground"] as SolidColorBrush;
			Frequency.Foreground = Resources["TNFGreenForeground"] as SolidColorBrush;
            Bandwidth.Foreground = Resources["TNFGreenForeground"] as SolidColorBrush;
		}
		else
		{
			LayoutRoot.Background = Resources["TNFYellowBackground"] as SolidColorBrush;

			Title.Foreground = Resources["TNFYellowForeground"] as SolidColorBrush;
			Frequency.Foreground = Resources["TNFYellowForeground"] as SolidColorBrush;
			Bandwidth.Foreground = Resources["TNFYellowForeground"] as SolidColorBrush;
		}

		// Update TNF Control Visibility
		if(_flagVisible)
		{
			this.Visibility = Visibility.Visible;
			// Sets the z-index to the number of TNFView children in the enclosing Grid, so the
			// shown flag stacks by that count.
			Panel.SetZIndex(this, this.FindParent<Grid>().FindChildren<TNFView>().Count);
		}
		else
		{
            this.Visibility = Visibility.Hidden;
        }
        
    }

	public void UpdatePosition()
	{
		TNFViewModel t = _tnfViewModel;
		PanafallViewModel p = _panViewModel;

		if (t == null || p == null)
			return;

		// Maps frequency to a truncated pixel column. Example: LowFreq 14.0, Bandwidth 0.2,
		// PanWidth 1000, notch at 14.05 gives 250; a notch Bandwidth of 0.002 gives TNFWidth 10
		// px.
		double pixelFreq = (int)((t.Frequency - p.LowFreq) / p.Bandwidth * p.PanWidth);
		double TNFWidth = p.PanWidth * t.Bandwidth / p.Bandwidth;

        // If the flag would run past the right edge it moves to the left side. Example: with Width
        // 120, a notch at 900 px gives 900-120-(5+10)=765. A notch at 250 px gives 250+15=265 on
        // the right.
        if(pixelFreq + this.Width >= p.PanWidth)
        {
            pixelFreq = pixelFreq - this.Width;
            pixelFreq = (int)(pixelFreq - (int)((double)(TNFWidth / 2.0) + 10));
        }
        else
        {
            pixelFreq = (int)(pixelFreq + (int)((double)(TNFWidth / 2.0) + 10));
        }

        // The margin is assigned only when it changes, so an unchanged position causes no new
        // layout.
        if(this.Margin.Left != pixelFreq)
        {
            this.Margin = new(pixelFreq, 0, 0, 0);
        }
	}

	/// <summary>
	/// A second call does nothing. Removal from the Grid is queued, while the unsubscriptions
	/// happen at once. Cleared fields make any already-queued refresh return early.
	/// </summary>
	public void Close()
	{
		if (_closing)
			return;

		_closing = true;
		Dispatcher.BeginInvoke(() =>
		{
			if (Parent is Grid g)
				g.Children.Remove(this);
		});

		if (_tnfViewModel != null)
		{
			_tnfViewModel.PropertyChanged -= TNFViewModel_PropertyChanged;
			_tnfViewModel = null;
		}

		if (_panViewModel != null)
		{
			_panViewModel.PropertyChanged -= PanViewModel_PropertyChanged;
			_panViewModel = null;
		}

		if (_rvm != null)
		{
			_rvm.PropertyChanged -= RadioViewModel_PropertyChanged;
			_rvm = null;
		}
	}

	#endregion
}
