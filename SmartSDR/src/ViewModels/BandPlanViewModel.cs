using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using SmartSDR.Models;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// ViewModel for the panadapter band-plan overlay.
    /// Subscribes to the radio's <see cref="Radio.DisplayMarkers"/> collection and assembles a
    /// <see cref="BandPlan"/> snapshot for the selected region. The settings <c>BandPlanEnabled</c>
    /// and <c>BandPlanRegion</c> are persisted to the client-side user settings.
    /// </summary>
    public class BandPlanViewModel : ObservableObject
    {
        #region Private members

        private Radio             _radio;
        private bool              _bandPlanEnabled;
        private string            _bandPlanRegion;
        private BandPlan          _currentBandPlan;
        private Visibility        _regionMismatchVisibility = Visibility.Collapsed;
        private Visibility        _bandOverlayVisibility    = Visibility.Collapsed;
        private string            _regionMismatchMessage    = "Selected region differs from radio's detected region";

        #endregion

        #region Constructor

        /// <summary>
        /// Creates a new band-plan view model bound to the supplied radio.
        /// </summary>
        /// <param name="radio">The radio whose display markers will back the band plan.</param>
        public BandPlanViewModel(Radio radio)
        {
            _radio = radio;
            // Initialize also subscribes to the radio's events, so Cleanup must be called before
            // this instance is dropped.
            Initialize();
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Reads the band-plan settings from the client-side persistence keys into the bound properties.
        /// </summary>
        public void SetBandPlanFromClientPersistence()
        {
            BandPlanEnabled = Properties.Settings.Default.BandPlanEnabled;
            BandPlanRegion  = Properties.Settings.Default.BandPlanRegion;
        }

        /// <summary>
        /// Returns the IARU region id (e.g. <c>"IARU1"</c>) advertised by the radio, or empty when unknown.
        /// </summary>
        /// <returns>The detected IARU region id, or an empty string.</returns>
        public string DetectRadioRegion()
        {
            if (_radio == null)
                return "";

            // Only regions 1 to 3 are accepted, so 2 becomes "IARU2"; 0, 4 or any other value
            // counts as unknown and yields an empty string.
            int region = _radio.IARURegion;
            if (region < 1 || region > 3)
                return "";

            return "IARU" + region;
        }

        /// <summary>
        /// Updates the region mismatch indicator based on whether the selected region differs from the
        /// radio's detected region.
        /// </summary>
        /// <param name="selectedRegion">The user's currently selected region (e.g. <c>"IARU1"</c>).</param>
        public void UpdateRegionMismatchIndicator(string selectedRegion)
        {
            string radioRegion = DetectRadioRegion();

            // The chip is shown only when both ids are known and they differ; an empty selection
            // or an undetected radio region always hides it.
            bool mismatch = !string.IsNullOrEmpty(selectedRegion) &&
                            !string.IsNullOrEmpty(radioRegion)    &&
                            selectedRegion != radioRegion;

            RegionMismatchVisibility = mismatch ? Visibility.Visible : Visibility.Collapsed;

            // The message changes only on a mismatch; while the chip is hidden the previous text
            // is kept.
            if (mismatch)
            {
                // Adds a space for display, so "IARU2" is shown as "IARU 2".
                string radioRegionDisplay = radioRegion.Replace("IARU", "IARU ");
                RegionMismatchMessage = $"Radio detected {radioRegionDisplay} — differs from selected region";
            }
        }

        /// <summary>
        /// Gets or sets the visibility of the region mismatch chip.
        /// </summary>
        public Visibility RegionMismatchVisibility
        {
            get { return _regionMismatchVisibility; }
            set
            {
                if (_regionMismatchVisibility == value)
                    return;

                _regionMismatchVisibility = value;
                RaisePropertyChanged(nameof(RegionMismatchVisibility));
            }
        }

        /// <summary>
        /// Gets or sets the visibility of the band-color overlay on the spectrum.
        /// </summary>
        public Visibility BandOverlayVisibility
        {
            get { return _bandOverlayVisibility; }
            set
            {
                if (_bandOverlayVisibility == value)
                    return;

                _bandOverlayVisibility = value;
                RaisePropertyChanged(nameof(BandOverlayVisibility));
            }
        }

        /// <summary>
        /// Gets or sets the tooltip text shown on hover over the region mismatch chip.
        /// </summary>
        public string RegionMismatchMessage
        {
            get { return _regionMismatchMessage; }
            set
            {
                if (_regionMismatchMessage == value)
                    return;

                _regionMismatchMessage = value;
                RaisePropertyChanged(nameof(RegionMismatchMessage));
            }
        }

        /// <summary>
        /// Top margin for the slice flags: 24 px when the band plan is on, so the flags sit below
        /// the band-plan bar, and 0 when it's off.
        /// </summary>
        public Thickness SliceFlagMargin
        {
            get
            {
                if (!BandPlanEnabled)
                    return new Thickness(0, 0, 1, 0);

                return new Thickness(0, 24, 1, 0);
            }
        }

        /// <summary>
        /// Top margin for the pan-FFT center frequency indicators. Band-plan ON shifts the
        /// indicators 24 px lower than band-plan OFF.
        /// </summary>
        public Thickness PanIndicatorsMargin
        {
            get
            {
                // The two offsets differ by exactly 24 (21.747 - (-2.253) = 24), the same
                // band-plan bar height used by SliceFlagMargin.
                if (!BandPlanEnabled)
                    return new Thickness(0, -2.253, 55, 0);

                return new Thickness(0, 21.747, 55, 0);
            }
        }

        /// <summary>
        /// Gets or sets whether the band-plan overlay is enabled. Persists to user settings.
        /// </summary>
        public bool BandPlanEnabled
        {
            get { return _bandPlanEnabled; }
            set
            {
                if (_bandPlanEnabled == value)
                    return;

                _bandPlanEnabled = value;
                RaisePropertyChanged(nameof(BandPlanEnabled));

                // Both margins are computed from BandPlanEnabled and have no setters, so their
                // change notifications must be raised here or bindings keep the old offsets.
                BandOverlayVisibility = _bandPlanEnabled ? Visibility.Visible : Visibility.Collapsed;
                RaisePropertyChanged(nameof(SliceFlagMargin));
                RaisePropertyChanged(nameof(PanIndicatorsMargin));

                // Every toggle is saved at once rather than on shutdown.
                Properties.Settings.Default.BandPlanEnabled = _bandPlanEnabled;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets the active region id (e.g. <c>"IARU1"</c>). When set, rebuilds <see cref="CurrentBandPlan"/>
        /// from the radio's display markers and persists to user settings.
        /// </summary>
        public string BandPlanRegion
        {
            get { return _bandPlanRegion; }
            set
            {
                if (_bandPlanRegion == value)
                    return;

                _bandPlanRegion = value;
                // The plan and the mismatch chip are updated before BandPlanRegion is raised, so
                // listeners of that notification already see the matching CurrentBandPlan.
                BuildBandPlan(value);
                UpdateRegionMismatchIndicator(value);

                RaisePropertyChanged(nameof(BandPlanRegion));

                Properties.Settings.Default.BandPlanRegion = _bandPlanRegion;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets the most recently assembled band plan, or null when the radio has not pushed
        /// display markers for the selected region yet.
        /// </summary>
        public BandPlan CurrentBandPlan
        {
            get { return _currentBandPlan; }
            private set
            {
                // This is a reference comparison, so every successful rebuild raises a
                // notification, while going from null to null does not.
                if (_currentBandPlan == value)
                    return;

                _currentBandPlan = value;
                RaisePropertyChanged(nameof(CurrentBandPlan));
            }
        }

        /// <summary>
        /// Picks up the region (detecting it from the radio when none is set), rebuilds
        /// <see cref="CurrentBandPlan"/>, and wires up radio PropertyChanged and marker events.
        /// </summary>
        public void Initialize()
        {
            // When called from the constructor the field is still null, so the first branch always
            // runs there.
            string region = BandPlanRegion;

            if (string.IsNullOrEmpty(region))
            {
                // The saved setting wins; the radio's detected region is only a fallback.
                region = Properties.Settings.Default.BandPlanRegion;
                if (string.IsNullOrEmpty(region))
                    region = DetectRadioRegion();
                // Going through the setter builds the plan, updates the chip and persists the
                // choice. An empty result still passes the equality check while the field is null,
                // which leaves CurrentBandPlan null.
                BandPlanRegion = region;
            }
            else
            {
                // The setter would return early on an unchanged value, so the plan and chip are
                // refreshed directly.
                BuildBandPlan(region);
                UpdateRegionMismatchIndicator(region);
            }

            // Handlers are attached after the first build, so the initial plan is never built from
            // inside an event.
            if (_radio != null)
            {
                _radio.PropertyChanged        += OnRadioPropertyChanged;
                _radio.DisplayMarkerAdded     += OnDisplayMarkerChanged;
                _radio.DisplayMarkerRemoved   += OnDisplayMarkerChanged;
            }
        }

        /// <summary>
        /// Detaches the radio's event handlers.
        /// </summary>
        public void Cleanup()
        {
            if (_radio != null)
            {
                _radio.PropertyChanged      -= OnRadioPropertyChanged;
                _radio.DisplayMarkerAdded   -= OnDisplayMarkerChanged;
                _radio.DisplayMarkerRemoved -= OnDisplayMarkerChanged;
            }
        }

        #endregion

        #region Private methods

        private void OnRadioPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of IARURegion matters here, and it only fills in a missing region; a
            // region that is already chosen is never overwritten.
            if (e.PropertyName != nameof(Radio.IARURegion))
                return;

            if (string.IsNullOrEmpty(BandPlanRegion))
            {
                string region = DetectRadioRegion();

                if (!string.IsNullOrEmpty(region))
                    BandPlanRegion = region;
            }
        }

        private void BuildBandPlan(string regionId)
        {
            if (_radio == null || string.IsNullOrEmpty(regionId))
            {
                CurrentBandPlan = null;
                return;
            }

            List<DisplayMarker> markers;
            // Markers are copied under the radio's lock so add and remove events can't change the
            // collection during the query; the grouping work runs outside the lock.
            lock (_radio.DisplayMarkersLockObj)
            {
                // Group is compared case-insensitively, so "iaru1" matches "IARU1".
                markers = _radio.DisplayMarkers
                    .Where(m => string.Equals(m.Group, regionId, System.StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            // No markers for the region gives a null plan rather than an empty one, matching the
            // CurrentBandPlan contract.
            if (markers.Count == 0)
            {
                CurrentBandPlan = null;
                return;
            }

            List<Band> bands = BuildBandsFromMarkers(markers);
            // Segments keep one entry per marker in start order, whereas bands merge adjacent
            // markers.
            List<Segment> segments = markers
                .OrderBy(m => m.StartFreq)
                .Select(m => new Segment(m.StartFreq, m.StopFreq, m.Label, m.ColorName))
                .ToList();

            CurrentBandPlan = new BandPlan(regionId, bands, segments);
        }

        /// <summary>
        /// The marker argument is not inspected; any add or remove rebuilds the whole plan from a
        /// fresh snapshot.
        /// </summary>
        private void OnDisplayMarkerChanged(DisplayMarker marker)
        {
            string region = BandPlanRegion;

            if (string.IsNullOrEmpty(region))
            {
                region = DetectRadioRegion();

                if (!string.IsNullOrEmpty(region))
                {
                    // The setter already builds the plan, so returning avoids a second build. If
                    // detection fails, the empty region falls through and clears the plan.
                    BandPlanRegion = region;
                    return;
                }
            }

            BuildBandPlan(region);
        }

        /// <summary>
        /// Derives the ham-band extents from display markers, merging markers whose gap is
        /// at most 0.1 into a single band.
        /// </summary>
        private static List<Band> BuildBandsFromMarkers(List<DisplayMarker> markers)
        {
            List<Band> bands = new List<Band>();
            List<DisplayMarker> sorted = markers.OrderBy(m => m.StartFreq).ToList();

            // An empty input returns an empty list instead of reading sorted[0].
            if (sorted.Count == 0)
                return bands;

            double currentStart = sorted[0].StartFreq;
            double currentStop  = sorted[0].StopFreq;

            for (int i = 1; i < sorted.Count; i++)
            {
                // Gaps above 0.1 start a new band. With currentStop 7.3, a marker starting at 7.35
                // (gap 0.05) merges, while one starting at 10.1 (gap 2.8) opens a new band.
                // Overlaps give a negative gap and always merge.
                if (sorted[i].StartFreq - currentStop > 0.1)
                {
                    bands.Add(new Band(currentStart, currentStop, txEnable: true));
                    currentStart = sorted[i].StartFreq;
                    currentStop  = sorted[i].StopFreq;
                }
                else
                {
                    // Max keeps a marker that lies inside an earlier one from shrinking the band.
                    currentStop = System.Math.Max(currentStop, sorted[i].StopFreq);
                }
            }

            // The last open band is only flushed after the loop.
            bands.Add(new Band(currentStart, currentStop, txEnable: true));
            return bands;
        }

        #endregion
    }
}
