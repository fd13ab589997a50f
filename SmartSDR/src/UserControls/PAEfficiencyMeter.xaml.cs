/*
 * A bar meter for PA efficiency, built on DigitalMeter with ballistics turned on. Setting
 * InputValue copies it into Value and resizes the bar. Changing FullWidth resizes the bar at the
 * current Value. TriggerRedraw does the same resize on the UI thread. GetMeterWidth maps 30–100
 * linearly onto 0–FullWidth and clamps the result.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SmartSDR.UserControls;

public partial class PAEfficiencyMeter : DigitalMeter
{
    #region Properties    

    //*********************************************************************************************
    #region InputValue
    //*********************************************************************************************

    public static readonly DependencyProperty InputValueProperty =
            DependencyProperty.Register("InputValue", typeof(float), typeof(PAEfficiencyMeter),
                                           new FrameworkPropertyMetadata(0.0f, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnMeterInputValueChanged)));

    public float InputValue
    {
        get { return (float)GetValue(InputValueProperty); }
        set { SetValue(InputValueProperty, value); }
    }

    /// <summary>
    /// Copies the input into Value before sizing, so the width comes from Value. The callback is
    /// skipped while meterBar is unset, since the constructor assigns it only after
    /// InitializeComponent.
    /// </summary>
    private static void OnMeterInputValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var dObj = d as PAEfficiencyMeter;
        if (dObj is null) return;
        if (dObj.meterBar is null) return;

        dObj.Value = dObj.InputValue;
        dObj.meterBar.Width = dObj.GetMeterWidth(dObj.Value);
    }

    #endregion InputValue

    //*********************************************************************************************
    #region FullWidth
    //*********************************************************************************************

    public static readonly DependencyProperty FullWidthProperty =
        DependencyProperty.Register("FullWidth", typeof(double), typeof(PAEfficiencyMeter),
                                       new FrameworkPropertyMetadata(0.0d, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnFullWidthChanged)));

    public double FullWidth
    {
        get { return (double)GetValue(FullWidthProperty); }
        set { SetValue(FullWidthProperty, value); }
    }

    /// <summary>
    /// Sizes from Value, not InputValue, so the bar shows whatever Value currently holds.
    /// </summary>
    protected override async Task TriggerRedraw()
    {
        // has to be run on the UI thread because it interacts with the UI directly
        _ = await Dispatcher.InvokeAsync(() => meterBar.Width = GetMeterWidth(Value));
    }

    /// <summary>
    /// Keeps the bar proportional when the available width changes, without touching Value.
    /// </summary>
    private static void OnFullWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var dObj = d as PAEfficiencyMeter;
        if (dObj is null) return;
        if (dObj.meterBar is null) return;

        dObj.meterBar.Width = dObj.GetMeterWidth(dObj.Value);
    }

    #endregion FullWidth

    /// <summary>
    /// Refers to GridEfficiencyMeter; its Width is the visible bar length.
    /// </summary>
    protected readonly Grid meterBar;

    private const double METER_MIN_WIDTH = 0.0;
    /// <summary>
    /// Readings at or below 30 draw an empty bar, and readings at or above 100 draw a full one.
    /// </summary>
    private const float METER_MIN = 30;
    private const float METER_MAX = 100;
    private const double DEFAULT_DECAY_FACTOR = 0.3;

    #endregion Properties

    #region Constructor

    public PAEfficiencyMeter()
    {
        InitializeComponent();
        // Ballistics are enabled with decay factor 0.3; how Value is smoothed is decided in
        // DigitalMeter.
        BallisticsEnabled = true;
        DecayFactor = DEFAULT_DECAY_FACTOR;
        meterBar = GridEfficiencyMeter;
        meterBar.Width = METER_MIN_WIDTH;
    }

    #endregion Constructor

    #region Meter Paint

    public override double GetMeterWidth(double value)
    {
        // With FullWidth 200, value 65 gives (65-30)/70*200 = 100. Value 20 gives about -29, which
        // is clamped to 0, and value 120 gives about 257, which is clamped to 200. While FullWidth
        // is 0, every result is 0.
        var result = ((value - METER_MIN) / (METER_MAX - METER_MIN) * FullWidth);

        if (result > FullWidth) result = FullWidth;
        else if (result < 0) result = 0;


        return result;
    }

    #endregion Meter Paint
}
