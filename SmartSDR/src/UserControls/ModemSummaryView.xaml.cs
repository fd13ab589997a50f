/*
 * Displays modem summary values. Each of eight dependency properties, when its value changes,
 * copies that value into a named text element of the XAML layout. Every string property defaults
 * to an empty string, while DataRate is an integer defaulting to zero that is formatted as whole
 * thousands with a ksps suffix. The callbacks run only when a value changes, so an element keeps
 * whatever the layout gave it until its property is first set to something other than the default.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for ModemSummaryView.xaml
    /// </summary>
    public partial class ModemSummaryView : UserControl
    {
        #region Dependency Properties

        /// <summary>
        /// Registered with AffectsRender, so a new label also invalidates the control's rendering
        /// in addition to the callback updating ModemSummaryLabel.
        /// </summary>
        public static readonly DependencyProperty SummaryLabelProperty =
            DependencyProperty.Register(
                "SummaryLabel",
                typeof(string),
                typeof(ModemSummaryView),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnSummaryLabelChanged))
            );

        public string SummaryLabel
        {
            get { return (string)GetValue(SummaryLabelProperty); }
            set { SetValue(SummaryLabelProperty, value); }
        }

        /// <summary>
        /// The static callback receives the owning object as d. The type check recovers the
        /// instance whose text element must change, and other owners are ignored.
        /// </summary>
        private static void OnSummaryLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ModemSummaryView view) return;

            // Reads the property back rather than using e.NewValue, which gives the same value
            // because the change is already applied when the callback runs.
            view.ModemSummaryLabel.Text = view.SummaryLabel;
        }

        /// <summary>
        /// IpAddr, MacAddr, SerialNum, Version, ModemStatus, NetworkStats and Options repeat this
        /// pattern, each with its own target element.
        /// </summary>
        public static readonly DependencyProperty IpAddrProperty =
            DependencyProperty.Register(
                "IpAddr",
                typeof(string),
                typeof(ModemSummaryView),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnIpAddrChanged))
            );

        public string IpAddr
        {
            get { return (string)GetValue(IpAddrProperty); }
            set { SetValue(IpAddrProperty, value); }
        }

        private static void OnIpAddrChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ModemSummaryView view) return;

            // Writes to the generated modemIpAddr field, so the XAML element name must match or
            // the code-behind will not compile.
            view.modemIpAddr.Text = view.IpAddr;
        }

        public static readonly DependencyProperty MacAddrProperty =
            DependencyProperty.Register(
                "MacAddr",
                typeof(string),
                typeof(ModemSummaryView),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnMacAddrChanged))
            );

        public string MacAddr
        {
            get { return (string)GetValue(MacAddrProperty); }
            set { SetValue(MacAddrProperty, value); }
        }

        private static void OnMacAddrChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ModemSummaryView view) return;

            // A null MacAddr is passed straight through to the element's Text.
            view.modemMacAddr.Text = view.MacAddr;
        }

        public static readonly DependencyProperty SerialNumProperty =
            DependencyProperty.Register(
                "SerialNum",
                typeof(string),
                typeof(ModemSummaryView),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnSerialNumChanged))
            );

        public string SerialNum
        {
            get { return (string)GetValue(SerialNumProperty); }
            set { SetValue(SerialNumProperty, value); }
        }

        private static void OnSerialNumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ModemSummaryView view) return;

            view.modemSerialNum.Text = view.SerialNum;
        }

        /// <summary>
        /// Version is stored and shown as plain text; no parsing or comparison of version numbers
        /// happens here.
        /// </summary>
        public static readonly DependencyProperty VersionProperty = 
            DependencyProperty.Register(
                "Version", 
                typeof(string), 
                typeof(ModemSummaryView), 
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnVersionChanged))
            );

        public string Version
        {
            get { return (string)GetValue(VersionProperty); }
            set { SetValue(VersionProperty, value); }
        }

        private static void OnVersionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ModemSummaryView view) return;

            view.modemVersion.Text = view.Version;
        }

        /// <summary>
        /// ModemStatus drives modemStatusLabel, which is named differently from the other modem
        /// fields but gets the same copy-on-change behavior.
        /// </summary>
        public static readonly DependencyProperty ModemStatusProperty =
            DependencyProperty.Register(
                "ModemStatus",
                typeof(string),
                typeof(ModemSummaryView),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnModemStatusChanged))
            );

        public string ModemStatus
        {
            get { return (string)GetValue(ModemStatusProperty); }
            set { SetValue(ModemStatusProperty, value); }
        }

        private static void OnModemStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ModemSummaryView view) return;

            view.modemStatusLabel.Text = view.ModemStatus;
        }

        /// <summary>
        /// The only non-string property; its default must be an int literal, since a default of
        /// another type makes DependencyProperty.Register throw.
        /// </summary>
        public static readonly DependencyProperty DataRateProperty =
            DependencyProperty.Register(
                "DataRate",
                typeof(int),
                typeof(ModemSummaryView),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnDataRateChanged))
            );

        public int DataRate
        {
            get { return (int)GetValue(DataRateProperty); }
            set { SetValue(DataRateProperty, value); }
        }

        private static void OnDataRateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ModemSummaryView view) return;

            // Example: 9600 becomes 9.6 and truncates to 9, shown as 9ksps. Any rate below 1000
            // shows 0ksps, and -2500 truncates toward zero to -2ksps. The float cast keeps the
            // division fractional before Math.Truncate drops the remainder.
            view.modemDataRate.Text = $"{Math.Truncate((float)view.DataRate / 1000)}ksps";
        }

        /// <summary>
        /// Network statistics arrive as preformatted text; the control adds no formatting of its
        /// own.
        /// </summary>
        public static readonly DependencyProperty NetworkStatsProperty =
            DependencyProperty.Register(
                "NetworkStats",
                typeof(string),
                typeof(ModemSummaryView),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnNetworkStatsChanged))
            );

        public string NetworkStats
        {
            get { return (string)GetValue(NetworkStatsProperty); }
            set { SetValue(NetworkStatsProperty, value); }
        }

        private static void OnNetworkStatsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ModemSummaryView view) return;

            view.modemNetStats.Text = view.NetworkStats;
        }

        public static readonly DependencyProperty OptionsProperty =
            DependencyProperty.Register(
                "Options",
                typeof(string),
                typeof(ModemSummaryView),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnOptionsChanged))
            );

        public string Options
        {
            get { return (string)GetValue(OptionsProperty); }
            set { SetValue(OptionsProperty, value); }
        }

        private static void OnOptionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ModemSummaryView view) return;

            // Last of the eight callbacks; like the others, it replaces the element's text
            // entirely rather than appending to it.
            view.modemOptions.Text = view.Options;
        }

        #endregion Dependency Properties

        public ModemSummaryView()
        {
            // InitializeComponent builds the named text elements that every callback above writes
            // to.
            InitializeComponent();
        }
    }
}
