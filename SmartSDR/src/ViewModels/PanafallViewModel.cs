using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// View model of one panadapter and its waterfall: the pan's frequency and level range come from the
    /// radio's Panadapter (changes are re-raised under the same names), the pixel mapping from the view's size.
    /// </summary>
    public class PanafallViewModel : ObservableObject
    {
        #region Private Fields
        private readonly Radio _radio;
        private readonly Panadapter _panadapter;
        private readonly Waterfall _waterfall;
        private readonly RadioViewModel _radioViewModel;

        private int _panWidth;
        private int _panHeight;
        private int _fallWidth;
        private int _fallHeight;
        private double _fallLabelFontOffset;
        private int _panFill;
        private Color _panFillColor;
        private bool _isClickGuideEnabled;
        private double _clickGuideOpacity;
        private double _mouseHoverFreqMhz;
        private bool _isBlanked;
        private bool _fallIsLive = true;
        private uint _fallPauseTimecode;
        private uint _newestFallTimecode;
        private int _checkFlags;
        private bool _allowNewSlices;
        private Visibility _popoutButtonVisibility = Visibility.Visible;
        /// <summary>
        /// Xvtr1Name to Xvtr17Name read indexes 0 to 16, so this array must hold at least 17
        /// entries or those properties throw.
        /// </summary>
        private readonly string[] _xvtrNames = new string[MainViewModel.MAX_XVTRS];

        // the strength range the reference level can be moved in
        private const double MIN_DBM = -180.0;
        /// <summary>
        /// MinDbm and MaxDbm expose these as the outer limits for the reference level, a span of
        /// 200 dB.
        /// </summary>
        private const double MAX_DBM = 20.0;
        #endregion

        #region Ctor
        public PanafallViewModel(Radio radio, Panadapter pan, Waterfall fall, SpotsGlobalSettingsViewModel spotsGlobalSettingsViewModel, RadioViewModel radioViewModel)
        {
            _radio = radio;
            _panadapter = pan;
            _waterfall = fall;
            _radioViewModel = radioViewModel;

            // The display settings are read once here. The setters below only raise notifications
            // and never write back to the settings.
            _panFill = Properties.Settings.Default.PanFill;
            // An empty or malformed hex string from the settings falls back to DodgerBlue, so it
            // cannot fail construction.
            _panFillColor = ColorFromHex(Properties.Settings.Default.PanFillColorHex);
            _isClickGuideEnabled = Properties.Settings.Default.IsClickGuideEnabled;

            // Close removes each subscription made here. Otherwise the radio objects keep raising
            // events into a closed view model and keep it alive.
            _panadapter.PropertyChanged += Panadapter_PropertyChanged;
            // A panadapter can come without a waterfall, so every waterfall access in this class
            // is null-checked.
            if (_waterfall != null)
                _waterfall.DataReady += Waterfall_DataReady;

            // This seeds the value from the current count. Radio_PropertyChanged keeps it in step
            // after that.
            _allowNewSlices = radio.SlicesRemaining > 0;
            _radio.PropertyChanged += Radio_PropertyChanged;

            // This is created last, so the view model passed in already has its radio objects and
            // display settings set.
            PanSpotManager = new PanSpotManager(this, radio, spotsGlobalSettingsViewModel);
        }

        private static Color ColorFromHex(string hex)
        {
            // Any parse failure yields the fallback colour rather than an exception.
            try
            {
                return (Color)ColorConverter.ConvertFromString(hex);
            }
            catch (Exception)
            {
                return Colors.DodgerBlue;
            }
        }
        #endregion

        #region Radio Objects
        public Radio Radio => _radio;
        public Panadapter Panadapter => _panadapter;
        public Waterfall Waterfall => _waterfall;
        public RadioViewModel RadioViewModel => _radioViewModel;
        public PanSpotManager PanSpotManager { get; }

        private void Panadapter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Every panadapter change is re-raised under its own name, so bindings to the
            // pass-through properties (CenterFreq, LowDbm, ...) update. The cases below add the
            // derived properties.
            RaisePropertyChanged(e.PropertyName);

            switch (e.PropertyName)
            {
                // LowFreq and HighFreq depend on both the centre and the bandwidth, so a change to
                // either refreshes both.
                case "CenterFreq":
                case "Bandwidth":
                    RaisePropertyChanged("LowFreq");
                    RaisePropertyChanged("HighFreq");
                    break;
                case "WNBOn":
                    RaisePropertyChanged("NBIndicatorVisibility");
                    break;
                case "Preamp":
                    RaisePropertyChanged("PreampVisibility");
                    break;
                case "XVTR":
                    RaisePropertyChanged("XvtrVisibility");
                    break;
                case "Wide":
                    RaisePropertyChanged("WideVisibility");
                    break;
                case "BandZoomOn":
                    RaisePropertyChanged("IsBandZoomOn");
                    break;
                case "SegmentZoomOn":
                    RaisePropertyChanged("IsSegmentZoomOn");
                    break;
            }
        }

        private void Radio_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the remaining slice count matters here. Other radio changes are ignored.
            if (e.PropertyName == "SlicesRemaining")
                AllowNewSlices = _radio.SlicesRemaining > 0;
        }

        private void Waterfall_DataReady(Waterfall fall, WaterfallTile tile)
        {
            // This keeps NewestFallTimecode from moving backwards when an older or repeated tile
            // arrives late.
            if (tile.Timecode > _newestFallTimecode)
                NewestFallTimecode = tile.Timecode;
        }

        /// <summary>
        /// Tunes to <paramref name="freqMHz"/> the active slice of this panadapter, or else its first slice, which becomes active
        /// </summary>
        public void ClickTuneRequest(double freqMHz)
        {
            Slice[] slices;
            // The matching slices are copied under the list's lock, so the searches below run on a
            // fixed snapshot.
            lock (_radio.SliceList)
                slices = _radio.SliceList.Where(s => s.Panadapter == _panadapter).ToArray();

            // The active slice is preferred, then the first in list order. With no slice on this
            // pan, slc is null and nothing happens.
            Slice slc = slices.FirstOrDefault(s => s.Active) ?? slices.FirstOrDefault();
            // A locked slice is neither retuned nor made active.
            if (slc == null || slc.Lock)
                return;

            slc.Active = true;
            // Rounding to 6 decimals gives 1 Hz steps in MHz, e.g. 14.0742567 becomes 14.074257.
            slc.Freq = Math.Round(freqMHz, 6);
        }

        public void SetBand(string band)
        {
            _panadapter.Band = band;
        }

        /// <summary>
        /// Closes the view model; with <paramref name="closePanadapter"/> the panadapter itself is closed on the radio
        /// </summary>
        public void Close(bool closePanadapter)
        {
            // Handlers are removed before the panadapter is closed, so events raised while closing
            // no longer reach this view model.
            _panadapter.PropertyChanged -= Panadapter_PropertyChanged;
            _radio.PropertyChanged -= Radio_PropertyChanged;
            if (_waterfall != null)
                _waterfall.DataReady -= Waterfall_DataReady;
            PanSpotManager.Dispose();

            // With false, the panadapter stays open on the radio and only this view model is torn
            // down.
            if (closePanadapter)
                _panadapter.Close();
        }
        #endregion

        #region Frequency and Level
        public double CenterFreq
        {
            get => _panadapter.CenterFreq;
            set => _panadapter.CenterFreq = value;
        }

        public double Bandwidth
        {
            get => _panadapter.Bandwidth;
            set => _panadapter.Bandwidth = value;
        }

        /// <summary>
        /// For example, centre 14.100 and bandwidth 0.200 give LowFreq 14.000 and HighFreq 14.200
        /// MHz.
        /// </summary>
        public double LowFreq => CenterFreq - Bandwidth / 2;
        public double HighFreq => CenterFreq + Bandwidth / 2;

        public double LowDbm
        {
            get => _panadapter.LowDbm;
            set => _panadapter.LowDbm = value;
        }

        public double HighDbm
        {
            get => _panadapter.HighDbm;
            set => _panadapter.HighDbm = value;
        }

        public double MinDbm => MIN_DBM;
        public double MaxDbm => MAX_DBM;

        public bool IsBandZoomOn
        {
            get => _panadapter.BandZoomOn;
            set => _panadapter.BandZoomOn = value;
        }

        public bool IsSegmentZoomOn
        {
            get => _panadapter.SegmentZoomOn;
            set => _panadapter.SegmentZoomOn = value;
        }

        public double RFGainLow => _panadapter.RFGainLow;
        public double RFGainHigh => _panadapter.RFGainHigh;
        public double RFGainStep => _panadapter.RFGainStep;
        public int[] RFGainMarkers => _panadapter.RFGainMarkers;

        public Visibility NBIndicatorVisibility => _panadapter.WNBOn ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The preamp badge is hidden only for an empty value or exactly "0dB". The comparison is
        /// case-sensitive.
        /// </summary>
        public Visibility PreampVisibility => string.IsNullOrEmpty(_panadapter.Preamp) || _panadapter.Preamp == "0dB" ? Visibility.Collapsed : Visibility.Visible;
        public Visibility XvtrVisibility => string.IsNullOrEmpty(_panadapter.XVTR) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility WideVisibility => _panadapter.Wide ? Visibility.Visible : Visibility.Collapsed;
        #endregion

        #region Pixel Mapping
        public int PanWidth
        {
            get => _panWidth;
            set
            {
                // The size is also handed to the Panadapter. The guard skips both that and the
                // notification when the size is unchanged.
                if (_panWidth == value) return;
                _panWidth = value;
                _panadapter.Width = value;
                RaisePropertyChanged("PanWidth");
            }
        }

        public int PanHeight
        {
            get => _panHeight;
            set
            {
                if (_panHeight == value) return;
                _panHeight = value;
                _panadapter.Height = value;
                RaisePropertyChanged("PanHeight");
            }
        }

        public int FallWidth
        {
            get => _fallWidth;
            // Unlike the pan sizes, the waterfall sizes raise a notification on every assignment.
            set { _fallWidth = value; RaisePropertyChanged("FallWidth"); }
        }

        public int FallHeight
        {
            get => _fallHeight;
            set { _fallHeight = value; RaisePropertyChanged("FallHeight"); }
        }

        public double FallLabelFontOffset
        {
            get => _fallLabelFontOffset;
            set { _fallLabelFontOffset = value; RaisePropertyChanged("FallLabelFontOffset"); }
        }

        /// <summary>MHz per pixel across the panadapter</summary>
        public double PixelDeltaFrequency => _panWidth > 0 ? Bandwidth / _panWidth : 0;

        /// <summary>dBm per pixel down the panadapter</summary>
        public double PixelDeltaDbm => _panHeight > 0 ? (HighDbm - LowDbm) / _panHeight : 0;

        public double PixelToFreq(double x)
        {
            // Pixel 0 is LowFreq. For example, 14.000 + 500 × 0.0002 = 14.100 MHz.
            return LowFreq + x * PixelDeltaFrequency;
        }

        public double FreqToPixel(double freq)
        {
            double delta = PixelDeltaFrequency;
            // This is the inverse of PixelToFreq. Frequencies outside the pan map to negative
            // pixels or pixels beyond the width, and an unknown width maps everything to 0.
            return delta > 0 ? (freq - LowFreq) / delta : 0;
        }
        #endregion

        #region Waterfall
        public bool FallIsLive
        {
            get => _fallIsLive;
            set { _fallIsLive = value; RaisePropertyChanged("FallIsLive"); }
        }

        public uint FallPauseTimecode
        {
            get => _fallPauseTimecode;
            set { _fallPauseTimecode = value; RaisePropertyChanged("FallPauseTimecode"); }
        }

        public uint NewestFallTimecode
        {
            get => _newestFallTimecode;
            // Only Waterfall_DataReady advances this value.
            private set { _newestFallTimecode = value; RaisePropertyChanged("NewestFallTimecode"); }
        }
        #endregion

        #region Display Settings
        public int PanFill
        {
            get => _panFill;
            set
            {
                if (_panFill == value) return;
                _panFill = value;
                RaisePropertyChanged("PanFill");
            }
        }

        public Color PanFillColor
        {
            get => _panFillColor;
            set
            {
                if (_panFillColor == value) return;
                _panFillColor = value;
                RaisePropertyChanged("PanFillColor");
            }
        }

        public bool IsClickGuideEnabled
        {
            get => _isClickGuideEnabled;
            set
            {
                if (_isClickGuideEnabled == value) return;
                _isClickGuideEnabled = value;
                RaisePropertyChanged("IsClickGuideEnabled");
            }
        }

        public double ClickGuideOpacity
        {
            get => _clickGuideOpacity;
            set { _clickGuideOpacity = value; RaisePropertyChanged("ClickGuideOpacity"); }
        }

        public double MouseHoverFreqMhz
        {
            get => _mouseHoverFreqMhz;
            set { _mouseHoverFreqMhz = value; RaisePropertyChanged("MouseHoverFreqMhz"); }
        }

        public bool IsBlanked
        {
            get => _isBlanked;
            set
            {
                if (_isBlanked == value) return;
                _isBlanked = value;
                RaisePropertyChanged("IsBlanked");
            }
        }

        /// <summary>
        /// Set when a slice flag has moved: raises CheckFlags so that the view lays its flags out again
        /// </summary>
        public int CheckFlags
        {
            get => _checkFlags;
            // There is no equality guard, so assigning the same value still raises the
            // notification that triggers the re-layout.
            set { _checkFlags = value; RaisePropertyChanged("CheckFlags"); }
        }

        /// <summary>
        /// Cleared while a new slice is being requested on this panadapter; follows whether the radio has a slice left
        /// </summary>
        public bool AllowNewSlices
        {
            get => _allowNewSlices;
            set
            {
                // This is driven both by the view and by Radio_PropertyChanged. The guard avoids
                // repeated notifications.
                if (_allowNewSlices == value) return;
                _allowNewSlices = value;
                RaisePropertyChanged("AllowNewSlices");
            }
        }

        public Visibility PopoutButtonVisibility
        {
            get => _popoutButtonVisibility;
            set { _popoutButtonVisibility = value; RaisePropertyChanged("PopoutButtonVisibility"); }
        }

        private string GetXvtrName(int i) => _xvtrNames[i];
        private void SetXvtrName(int i, string name)
        {
            // The index is 0-based but the raised name is 1-based: index 0 raises "Xvtr1Name".
            if (_xvtrNames[i] == name) return;
            _xvtrNames[i] = name;
            RaisePropertyChanged("Xvtr" + (i + 1) + "Name");
        }

        public string Xvtr1Name { get => GetXvtrName(0); set => SetXvtrName(0, value); }
        public string Xvtr2Name { get => GetXvtrName(1); set => SetXvtrName(1, value); }
        public string Xvtr3Name { get => GetXvtrName(2); set => SetXvtrName(2, value); }
        public string Xvtr4Name { get => GetXvtrName(3); set => SetXvtrName(3, value); }
        public string Xvtr5Name { get => GetXvtrName(4); set => SetXvtrName(4, value); }
        public string Xvtr6Name { get => GetXvtrName(5); set => SetXvtrName(5, value); }
        public string Xvtr7Name { get => GetXvtrName(6); set => SetXvtrName(6, value); }
        public string Xvtr8Name { get => GetXvtrName(7); set => SetXvtrName(7, value); }
        public string Xvtr9Name { get => GetXvtrName(8); set => SetXvtrName(8, value); }
        public string Xvtr10Name { get => GetXvtrName(9); set => SetXvtrName(9, value); }
        public string Xvtr11Name { get => GetXvtrName(10); set => SetXvtrName(10, value); }
        public string Xvtr12Name { get => GetXvtrName(11); set => SetXvtrName(11, value); }
        public string Xvtr13Name { get => GetXvtrName(12); set => SetXvtrName(12, value); }
        public string Xvtr14Name { get => GetXvtrName(13); set => SetXvtrName(13, value); }
        public string Xvtr15Name { get => GetXvtrName(14); set => SetXvtrName(14, value); }
        public string Xvtr16Name { get => GetXvtrName(15); set => SetXvtrName(15, value); }
        public string Xvtr17Name { get => GetXvtrName(16); set => SetXvtrName(16, value); }
        #endregion

        #region Network Statistics
        public int FFTPacketTotalCount => _panadapter.FFTPacketTotalCount;
        public int FFTPacketErrorCount => _panadapter.FFTPacketErrorCount;
        /// <summary>
        /// Without a waterfall, both waterfall counts read as 0.
        /// </summary>
        public int FallPacketTotalCount => _waterfall?.FallPacketTotalCount ?? 0;
        public int FallPacketErrorCount => _waterfall?.FallPacketErrorCount ?? 0;

        public void ResetPanafallNetworkStatistics()
        {
            _panadapter.FFTPacketTotalCount = 0;
            _panadapter.FFTPacketErrorCount = 0;
            if (_waterfall != null)
            {
                _waterfall.FallPacketTotalCount = 0;
                _waterfall.FallPacketErrorCount = 0;
            }
        }
        #endregion
    }
}
