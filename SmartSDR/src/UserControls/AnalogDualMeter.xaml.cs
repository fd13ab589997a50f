/*
 * Combines an S-meter on top with four transmit meters (RF power, compression, SWR and mic level)
 * stacked on the bottom, and forwards each of its dependency properties to the matching child
 * meter. IsTx switches between receive and transmit: it shows either the S-meter needle or the
 * four bottom needles, and it changes the S-meter's z-order. Separately, the TXMeterTypeName
 * string is resolved to a Type, and that Type picks which single bottom meter is visible through a
 * visibility table keyed by short type name. SMeterUsePeak decides whether the peak or the average
 * S-meter reading reaches the top needle.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SmartSDR.UserControls
{
    public partial class AnalogDualMeter : UserControl
    {
        #region Dependency Properties
        // S-Meter Peak value
        public static readonly DependencyProperty SMeterPeakValueProperty = DependencyProperty.Register("SMeterPeakValue", typeof(float), typeof(AnalogDualMeter),
            new FrameworkPropertyMetadata((float)0, FrameworkPropertyMetadataOptions.AffectsRender, OnSMeterPeakValueChanged));

        // S-Meter Avg value
        public static readonly DependencyProperty SMeterAvgValueProperty = DependencyProperty.Register("SMeterAvgValue", typeof(float), typeof(AnalogDualMeter),
            new FrameworkPropertyMetadata((float)0, FrameworkPropertyMetadataOptions.AffectsRender, OnSMeterAvgValueChanged));

        // RF Power value
        public static readonly DependencyProperty RFPowerMeterValueProperty = DependencyProperty.Register("RFPowerMeterValue", typeof(float), typeof(AnalogDualMeter),
            new FrameworkPropertyMetadata((float)0, FrameworkPropertyMetadataOptions.AffectsRender, OnRFPowerMeterValueChanged));

        // SWR value
        public static readonly DependencyProperty SWRMeterValueProperty = DependencyProperty.Register("SWRMeterValue", typeof(float), typeof(AnalogDualMeter),
            new FrameworkPropertyMetadata((float)0, FrameworkPropertyMetadataOptions.AffectsRender, OnSWRMeterValueChanged));

        // MicLevel value
        public static readonly DependencyProperty MicLevelMeterValueProperty = DependencyProperty.Register("MicLevelMeterValue", typeof(float), typeof(AnalogDualMeter),
            new FrameworkPropertyMetadata((float)0, FrameworkPropertyMetadataOptions.AffectsRender, OnMicLevelMeterValueChanged));

        // Compression value
        public static readonly DependencyProperty CompressionMeterValueProperty = DependencyProperty.Register("CompressionMeterValue", typeof(float), typeof(AnalogDualMeter),
            new FrameworkPropertyMetadata((float)0, FrameworkPropertyMetadataOptions.AffectsRender, OnCompressionMeterValueChanged));

        // Tx True/False
        public static readonly DependencyProperty IsTxProperty = DependencyProperty.Register("IsTx", typeof(bool), typeof(AnalogDualMeter),
            new FrameworkPropertyMetadata((bool)true, FrameworkPropertyMetadataOptions.AffectsRender, OnIsTxChanged));

        // Compression meter allow updates
        public static readonly DependencyProperty CompMeterAllowUpdatesProperty = DependencyProperty.Register("CompMeterAllowUpdates", typeof(bool), typeof(AnalogDualMeter),
            new FrameworkPropertyMetadata((bool)true, FrameworkPropertyMetadataOptions.AffectsRender, OnCompMeterAllowUpdatesChanged));        

        // Determines which meter is displayed
        public static readonly DependencyProperty TXMeterTypeNameProperty = DependencyProperty.Register("TXMeterTypeName", typeof(string), typeof(AnalogDualMeter),
            new FrameworkPropertyMetadata((string) string.Empty, FrameworkPropertyMetadataOptions.AffectsRender, OnTXMeterTypeChanged));

        // S-Meter Use Peak True/False
        public static readonly DependencyProperty SMeterUsePeakProperty = DependencyProperty.Register("SMeterUsePeak", typeof(bool), typeof(AnalogDualMeter),
            new FrameworkPropertyMetadata((bool)true, FrameworkPropertyMetadataOptions.AffectsRender, OnSMeterUsePeakChanged));

        // Max power for power meter
        public static readonly DependencyProperty MaxPowerProperty = DependencyProperty.Register("MaxPower", typeof(double), typeof(AnalogDualMeter),
            new FrameworkPropertyMetadata((double)0, FrameworkPropertyMetadataOptions.AffectsRender, OnMaxPowerChanged));
        #endregion

        #region Constructor
        public AnalogDualMeter()
        {
            // InitializeComponent must run first, because the callbacks and the TXMeterTypeVisible
            // setter dereference the named child meters it creates.
            InitializeComponent();
			
            TXMeterTypeVisible = typeof(AnalogRFPowerMeter);
        }
        #endregion

        #region Properties

        public float SMeterPeakValue
        {
            get => (float)GetValue(SMeterPeakValueProperty);
            set => SetValue(SMeterPeakValueProperty, value);
        }

        /// <summary>
        /// The callbacks are static, so each one casts d back to its owning AnalogDualMeter and
        /// returns if d is another type. WPF calls them only when the effective value changes, so
        /// the registered defaults are never pushed to the children this way.
        /// </summary>
        private static void OnSMeterPeakValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is AnalogDualMeter meter)) return;

            // Peak and average readings both arrive, but only the one matching SMeterUsePeak
            // reaches the top meter. After SMeterUsePeak is toggled, the needle shows the newly
            // chosen reading only once that reading next changes.
            if (meter.SMeterUsePeak)
                        meter.AnalogSMeterDualTop.InputValue = meter.SMeterPeakValue;
            
        }

        public float SMeterAvgValue
        {
            get => (float)GetValue(SMeterAvgValueProperty);
            set => SetValue(SMeterAvgValueProperty, value);
        }

        private static void OnSMeterAvgValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is AnalogDualMeter meter)) return;

            // This mirrors the peak callback: the average reaches the top meter only while
            // SMeterUsePeak is false.
            if (!meter.SMeterUsePeak)
                        meter.AnalogSMeterDualTop.InputValue = meter.SMeterAvgValue;

        }

        public float RFPowerMeterValue
        {
            get => (float)GetValue(RFPowerMeterValueProperty);
            set => SetValue(RFPowerMeterValueProperty, value);
        }

        private static void OnRFPowerMeterValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is AnalogDualMeter meter)) return;

            // Each bottom value is forwarded even when its meter is collapsed, so a hidden meter
            // is already current when TXMeterTypeVisible switches to it.
            meter.AnalogRFPowerMeterDualBottom.InputValue = meter.RFPowerMeterValue;
        }

        public float SWRMeterValue
        {
            get => (float)GetValue(SWRMeterValueProperty);
            set => SetValue(SWRMeterValueProperty, value);
        }

        private static void OnSWRMeterValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is AnalogDualMeter meter)) return;

            meter.AnalogSWRMeterDualBottom.InputValue = meter.SWRMeterValue;
        }

        public float MicLevelMeterValue
        {
            get => (float)GetValue(MicLevelMeterValueProperty);
            set => SetValue(MicLevelMeterValueProperty, value);
        }

        private static void OnMicLevelMeterValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is AnalogDualMeter meter)) return;

            meter.AnalogMicLevelMeterDualBottom.InputValue = meter.MicLevelMeterValue;
        }

        public float CompressionMeterValue
        {
            get => (float)GetValue(CompressionMeterValueProperty);
            set => SetValue(CompressionMeterValueProperty, value);
        }

        private static void OnCompressionMeterValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is AnalogDualMeter meter)) return;

            meter.AnalogCompressionMeterDualBottom.InputValue = meter.CompressionMeterValue;
        }

        public bool IsTx
        {
            get => (bool)GetValue(IsTxProperty);
            set => SetValue(IsTxProperty, value);
        }

        private static void OnIsTxChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is AnalogDualMeter meter)) return;
            

            // The chained assignment gives all four bottom needles one visibility: shown while
            // transmitting, collapsed while receiving. Which bottom meter itself is visible is
            // decided separately by TXMeterTypeVisible.
            meter.AnalogCompressionMeterDualBottom.needleCompression.Visibility =
            meter.AnalogMicLevelMeterDualBottom.needleMicLevel.Visibility =
            meter.AnalogRFPowerMeterDualBottom.needlePower.Visibility =
            meter.AnalogSWRMeterDualBottom.needleSWR.Visibility = (meter.IsTx == true ? Visibility.Visible : Visibility.Collapsed);

            // The S-meter needle takes the opposite state, so after this callback the top and
            // bottom needles are never shown together.
            meter.AnalogSMeterDualTop.needleSMeter.Visibility = meter.IsTx == true ? Visibility.Collapsed : Visibility.Visible;

            //push the signal meter layer back so the text shows
            Panel.SetZIndex(meter.AnalogSMeterDualTop, meter.IsTx == true ? 1: 2);
        }

        /// <summary>
        /// AllowMeterUpdates
        /// </summary>
        public bool CompMeterAllowUpdates
        {
            get => (bool)GetValue(CompMeterAllowUpdatesProperty);
            set => SetValue(CompMeterAllowUpdatesProperty, value);
        }

        private static void OnCompMeterAllowUpdatesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is AnalogDualMeter meter)) return;

            // This flag is forwarded only to the compression meter.
            meter.AnalogCompressionMeterDualBottom.AllowMeterUpdates = meter.CompMeterAllowUpdates;
        }

        /// <summary>
        /// TXMeterType
        /// </summary>
        public string TXMeterTypeName
        {
            get => (string)GetValue(TXMeterTypeNameProperty);
            set => SetValue(TXMeterTypeNameProperty, value);
        }

        /// <summary>
        /// Type.GetType needs a namespace-qualified name (assembly-qualified for types in other
        /// assemblies) and returns null when it can't resolve the name. The setter ignores null, so
        /// an unresolved name leaves the current meter shown.
        /// </summary>
        private static void OnTXMeterTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is AnalogDualMeter meter)) return;
            
            //convert string to type
            meter.TXMeterTypeVisible = Type.GetType(meter.TXMeterTypeName);
        }

        /// <summary>
        /// SMeterUsePeak
        /// </summary>
        public bool SMeterUsePeak
        {
            get => (bool)GetValue(SMeterUsePeakProperty);
            set => SetValue(SMeterUsePeakProperty, value);
        }

        private static void OnSMeterUsePeakChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is AnalogDualMeter meter)) return;

            // Only the child's UsePeak mode changes here; no S-meter value is re-sent.
            meter.AnalogSMeterDualTop.UsePeak = meter.SMeterUsePeak;
        }

        /// <summary>
        /// MaxPower (max power of power meter)
        /// </summary>
        public double MaxPower
        {
            get => (double)GetValue(MaxPowerProperty);
            set => SetValue(MaxPowerProperty, value);
        }

        private static void OnMaxPowerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is AnalogDualMeter meter)) return;

            // MaxPower is assigned before UpdateTicks so the ticks are rebuilt against the new
            // maximum; swapping the two calls would draw ticks for the old maximum.
            meter.AnalogRFPowerMeterDualBottom.MaxPower = meter.MaxPower;
            meter.AnalogRFPowerMeterDualBottom.UpdateTicks();
        }

        #endregion

        #region Private method
        // Return the type to display
        protected Type TXMeterTypeVisible 
        {          
            get => _txMeterTypeVisible;
            set 
            {
                // A null type from an unresolved name, or a repeat of the current selection, is
                // ignored, so the table is rebuilt only on a real change.
                if (value == null || value == _txMeterTypeVisible)
                    return;

                // The table is rebuilt from scratch. The keys are copied into a list first, so
                // values are rewritten without changing the dictionary while its own key
                // collection is being enumerated. The chosen type's short Name is then set
                // Visible; a name not already present is added as a new key.
                _txMeterTypeVisible = value;

                //hide tx meters
                foreach (var meter in new List<string>(_txVisibilitySetting.Keys))
                    _txVisibilitySetting[meter] = Visibility.Collapsed;

                //display the tx meter to display
                _txVisibilitySetting[value.Name] = Visibility.Visible;

                // Each child is looked up by its runtime type name, which has to equal one of the
                // table's keys. For example, selecting AnalogSWRMeter leaves
                // AnalogSWRMeterDualBottom Visible and the other three Collapsed.
                foreach (BaseMeter meter in new BaseMeter[] { AnalogRFPowerMeterDualBottom, AnalogCompressionMeterDualBottom, AnalogSWRMeterDualBottom, AnalogMicLevelMeterDualBottom })
                    meter.Visibility = _txVisibilitySetting[meter.GetType().Name];
            }
        }
        #endregion

        #region Private variables
        /// <summary>
        /// The selection starts on the RF power meter, matching the table's one initial Visible
        /// entry.
        /// </summary>
        private Type _txMeterTypeVisible = typeof(AnalogRFPowerMeter);
        /// <summary>
        /// The keys come from nameof, which gives the short type name, the same form that
        /// value.Name and GetType().Name produce in the setter.
        /// </summary>
        Dictionary<string, Visibility> _txVisibilitySetting = new Dictionary<string, Visibility>()
        {
            {nameof(AnalogRFPowerMeter), Visibility.Visible },
            {nameof(AnalogCompressionMeter), Visibility.Collapsed },
            {nameof(AnalogSWRMeter), Visibility.Collapsed },
            {nameof(AnalogMicLevelMeter), Visibility.Collapsed }
        };
        #endregion

    }
}
