using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.ComponentModel;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using System.Windows.Threading;
using System.Threading;

namespace SmartSDR.ViewModels
{
    public class PanSpotManager : ObservableObject, IDisposable
    {
        public static Dictionary<int, Size> collapsedSpotSizes = null;

        private PanafallViewModel _panafallViewModel;
        private SpotsGlobalSettingsViewModel _spotsGlobalSettingsViewModel;
        private Radio _radio;

        // Local copies for settings or resources.
        private bool _isOverrideColorsEnabled;
        private bool _isOverrideBackgroundColorsEnabled;
        private bool _isOverrideToAutoBackgroundColorEnabled;
        private string _colorDefault;
        private string _backgroundColorDefault;
        private int _fontSize;

        public EventHandler<SpotVMEventArgs> SpotVMAdded;
        public EventHandler<SpotVMEventArgs> SpotVMRemoved;
        public EventHandler<CollapsedSpotVMEventArgs> CollapsedSpotVMAdded;
        public EventHandler<CollapsedSpotVMEventArgs> CollapsedSpotVMRemoved;


        // Padding, i.e. whitespace, that we want within collapsed labels, or around labels to ensure they don't get collapsed unnecessarily.
        private const double HORIZONTAL_SPOT_PADDING_PX = 5;
        private const double VERTICAL_SPOT_PADDING_PX = 5;

        // Needed to make sure we exclude spots or collapsed spots that would be off the display in a render.
        private double _panHeight;
        private double _panWidth;

        public List<CollapsedSpotViewModel> CollapsedSpotForPanadapter = new List<CollapsedSpotViewModel>();
        private  Dictionary<int, List<SpotViewModel>> RenderedSpotsForLevel = new Dictionary<int, List<SpotViewModel>>();
        private SortedList<SpotViewModel> _spotsForPanadapter = new SortedList<SpotViewModel>();

        private int _pendingRedrawRequests;


        public PanSpotManager(PanafallViewModel panafallViewModel, Radio radio, SpotsGlobalSettingsViewModel
                                spotsGlobalSettingsViewModel)
        {

            _panafallViewModel = panafallViewModel;
            _spotsGlobalSettingsViewModel = spotsGlobalSettingsViewModel;
            _radio = radio;


            // Retrieve parameters set by the globals view model.
            IsSpotsEnabled = spotsGlobalSettingsViewModel.IsSpotsEnabled;
            MaxLevel = spotsGlobalSettingsViewModel.MaxLevel;
            FontSize = spotsGlobalSettingsViewModel.FontSize;
            StartingHeightPercentage = spotsGlobalSettingsViewModel.StartingHeightPercentage;
            // Set up local override colors for use and apply them.
            _isOverrideColorsEnabled = spotsGlobalSettingsViewModel.IsOverrideColorsEnabled;
            _isOverrideBackgroundColorsEnabled = spotsGlobalSettingsViewModel.IsOverrideBackgroundColorsEnabled;
            _isOverrideToAutoBackgroundColorEnabled = spotsGlobalSettingsViewModel.IsOverrideToAutoBackgroundColorEnabled;
            _colorDefault = spotsGlobalSettingsViewModel.ColorDefault;
            _backgroundColorDefault = GetBackgroundColorWithAlpha(spotsGlobalSettingsViewModel.BackgroundOpacity, spotsGlobalSettingsViewModel.BackgroundColorDefault);

            // Create a list of the Spots present on the Radio using the SpotViewModel class.
            lock (_spotsForPanadapter)
            {
                _spotsForPanadapter.AddRange(radio.SpotsList
                                                    .Where(s => _spotsForPanadapter.All(ps => ps.Id != s.Index))
                                                    .Select(s => new SpotViewModel(s, FontSize)));
            }


            // Set up radio callbacks to handle Spot callsings coming and going. This will update the SpotsForPanadapter.
            _radio.SpotAdded += Radio_SpotAdded;
            _radio.SpotRemoved += Radio_SpotRemoved;

            // Set up any property change handlers needed for the backgorund self-redraw process.
            _spotsGlobalSettingsViewModel.PropertyChanged += SpotsGlobalSettingsViewModel_PropertyChanged;
            _panafallViewModel.PropertyChanged += PanafallViewModel_PropertyChanged;
            SpotViewModel.SpotClicked += SpotViewModel_SpotClicked;
            SpotViewModel.SpotParamChanged += SpotViewModel_SpotParamChanged;

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                collapsedSpotSizes = PreComputeCollapsedSpotSizes(FontSize);
                RequestRedrawAllSpots();
            }));

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            _spotsGlobalSettingsViewModel.PropertyChanged -= SpotsGlobalSettingsViewModel_PropertyChanged;
            _panafallViewModel.PropertyChanged -= PanafallViewModel_PropertyChanged;
            SpotViewModel.SpotClicked -= SpotViewModel_SpotClicked;
            SpotViewModel.SpotParamChanged -= SpotViewModel_SpotParamChanged;
            _radio.SpotAdded -= Radio_SpotAdded;
            _radio.SpotRemoved -= Radio_SpotRemoved;
        }

        private string GetBackgroundColorWithAlpha(int alphaPercentage, string backgroundColor)
        {
            // Convert the alpha value (0-100) to a two-digit hexadecimal string (00-FF)
            string newAlpha = ((alphaPercentage*255)/100).ToString("X2");
            string rgbString;
            // Check if the input backgroundColor string is in the format "#FF000000"
            if (backgroundColor.Length == 9)
            {
                // Extract the RRGGBB part from the backgroundColor string
                rgbString = backgroundColor.Substring(3);
            }
            else if(backgroundColor.Length == 7)
            {
                rgbString = backgroundColor.Substring(1);
            }
            else
            {
                // If the format is not as expected, return the original string
                return backgroundColor;
            }

            // Combine the new alpha value with the extracted RRGGBB part
            string updatedBackgroundColor = "#" + newAlpha + rgbString;

            return updatedBackgroundColor;
        }

        private void Radio_SpotRemoved(Spot spot)
        {
            SpotViewModel spot_vm;
            lock (_spotsForPanadapter)
            {
                   spot_vm = SpotsForPanadapter.FirstOrDefault(x => x.Id == spot.Index);
            }

            if (spot_vm is null)
                return;

            Application.Current.Dispatcher.BeginInvoke(new Action(() => { OnSpotVMRemoved(new SpotVMEventArgs() { SpotVM = spot_vm }); }));


            lock (_spotsForPanadapter)
            {
                SpotsForPanadapter.Remove(spot_vm);
            }

            RequestRedrawAllSpots();
        }

        public SortedList<SpotViewModel> SpotsForPanadapter {
            get
            {
                lock (_spotsForPanadapter)
                {
                    return _spotsForPanadapter;
                }
            }
        }

        public List<SpotViewModel> GetSpotsForPanadapterList()
        {
            lock (_spotsForPanadapter)
            {
                return _spotsForPanadapter.ToList();
            }
        }

        private void SpotsGlobalSettingsViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            SpotsGlobalSettingsViewModel s = sender as SpotsGlobalSettingsViewModel;
            if (s is null) return;

            switch (e.PropertyName)
            {
                case "IsSpotsEnabled":

                    IsSpotsEnabled = s.IsSpotsEnabled;
                    if (IsSpotsEnabled)
                        RequestRedrawAllSpots();
                    else
                        HideAllSpots();
                    break;
                case "MaxLevel":
                    MaxLevel = s.MaxLevel;
                    RequestRedrawAllSpots();
                    break;
                case "FontSize":
                    FontSize = s.FontSize;
                    RequestRedrawAllSpots();
                    break;
                case "StartingHeightPercentage":
                    StartingHeightPercentage = s.StartingHeightPercentage;
                    RequestRedrawAllSpots();
                    break;
                case "IsOverrideColorsEnabled":
                    _isOverrideColorsEnabled = s.IsOverrideColorsEnabled;
                    RequestRedrawAllSpots();
                    break;
                case "IsOverrideBackgroundColorsEnabled":
                    _isOverrideBackgroundColorsEnabled = s.IsOverrideBackgroundColorsEnabled;
                    RequestRedrawAllSpots();
                    break;
                case "IsOverrideToAutoBackgroundColorEnabled":
                    _isOverrideToAutoBackgroundColorEnabled = s.IsOverrideToAutoBackgroundColorEnabled;
                    RequestRedrawAllSpots();
                    break;
                case "ColorDefault":
                    _colorDefault = s.ColorDefault;
                    RequestRedrawAllSpots();
                    break;
                case "BackgroundColorDefault":
                    _backgroundColorDefault = GetBackgroundColorWithAlpha(s.BackgroundOpacity, s.BackgroundColorDefault);
                    RequestRedrawAllSpots();
                    break;
                case "BackgroundOpacity":
                    _backgroundColorDefault = GetBackgroundColorWithAlpha(s.BackgroundOpacity, s.BackgroundColorDefault);
                    RequestRedrawAllSpots();
                    break;
                default:
                    break;
            }
        }

        private void HideAllSpots()
        {
            lock (_spotsForPanadapter)
            {
                foreach (CollapsedSpotViewModel collapsedSpot in CollapsedSpotForPanadapter)
                {
                    OnCollapsedSpotVMRemoved(new CollapsedSpotVMEventArgs() { CollapsedSpotVM = collapsedSpot });
                }

                CollapsedSpotForPanadapter.Clear();

                foreach (SpotViewModel spot in SpotsForPanadapter)
                {
                    spot.IsCollapsed = true;
                }
            }
        }

        public Dictionary<int, Size> PreComputeCollapsedSpotSizes(int fontSize)
        {
            Dictionary<int, Size> returnList = new Dictionary<int, System.Windows.Size>();
            TextBlock testBlock = new TextBlock();
            // Precompute sizes for collapsed spots of up to 10 callsigns for most cases (Collapsed XX (0-9))
            for (int i = 0; i < 10; i++)
            {
                System.Windows.Size spotSize = new System.Windows.Size();
                string callsignString = new string('W', i);

                var formattedText = new FormattedText(
                   "+ " + callsignString,
                   System.Globalization.CultureInfo.CurrentCulture,
                   FlowDirection.LeftToRight,
                   new Typeface(testBlock.FontFamily, testBlock.FontStyle, testBlock.FontWeight, testBlock.FontStretch),
                   fontSize, // fontSize
                   Brushes.Black,
                   new NumberSubstitution()
               );

                spotSize = new System.Windows.Size(formattedText.Width, formattedText.Height - VERTICAL_SPOT_PADDING_PX);
                returnList.Add(i, spotSize);
            }

            return returnList;
        }


        private void SpotViewModel_SpotClicked(object sender, SpotVMEventArgs e)
        {
            if (_spotsForPanadapter.Contains(e.SpotVM))
            {
                e.SpotVM?.Spot?.Trigger(_panafallViewModel.Panadapter);
            }
        }

        private void SpotViewModel_SpotParamChanged(object sender, EventArgs e)
        {
            RequestRedrawAllSpots();
        }

        public bool IsSpotsEnabled { get; private set; }

        public int MaxLevel { get; private set; }

        public int FontSize
        {
            get
            {
                return _fontSize;
            }
            set
            {
                _fontSize = value;
                UpdateAllFontSizes();
            }
        }
        private void UpdateAllFontSizes()
        {
            lock (_spotsForPanadapter)
            {
                foreach (SpotViewModel spotViewModel in _spotsForPanadapter)
                {
                    spotViewModel.FontSize = _fontSize;
                }
                foreach(CollapsedSpotViewModel collapsedSpotViewModel in CollapsedSpotForPanadapter)
                {
                    collapsedSpotViewModel.FontSize = _fontSize;
                }
            }
            
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                collapsedSpotSizes = PreComputeCollapsedSpotSizes(FontSize);
                RequestRedrawAllSpots();
            }));
        }
        public double StartingHeightPercentage { get; private set; }

        private void Radio_SpotAdded(Spot spot)
        {
            if (String.IsNullOrEmpty(spot.Callsign))
                return;

            SpotViewModel newSpot = new SpotViewModel(spot, FontSize);
            lock (_spotsForPanadapter)
            {
                _spotsForPanadapter.Add(newSpot);
                RequestRedrawAllSpots();
            }

            Application.Current.Dispatcher.BeginInvoke(new Action(() => { OnSpotVMAdded(new SpotVMEventArgs() { SpotVM = newSpot }); }));
        }

        void OnSpotVMAdded(SpotVMEventArgs e)
        {
            SpotVMAdded?.Invoke(this, e);
        }

        void OnSpotVMRemoved(SpotVMEventArgs e)
        {
            SpotVMRemoved?.Invoke(this, e);
        }

        void OnCollapsedSpotVMAdded(CollapsedSpotVMEventArgs e)
        {
            CollapsedSpotVMAdded?.Invoke(this, e);
        }

        void OnCollapsedSpotVMRemoved(CollapsedSpotVMEventArgs e)
        {
            CollapsedSpotVMRemoved?.Invoke(this, e);
        }
        private void PanafallViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PanafallViewModel p = sender as PanafallViewModel;
            if (p is null) return;
            switch (e.PropertyName)
            {
                case "PanWidth":
                    _panWidth = p.PanWidth;
                    RequestRedrawAllSpots();
                    break;
                case "CenterFreq":
                case "Bandwidth":
                    RequestRedrawAllSpots();
                    break;
                case "PanHeight":
                    _panHeight = p.PanHeight;
                    RequestRedrawAllSpots();
                    break;
                default:
                    break;
            }
        }

        private void RequestRedrawAllSpots()
        {
            if (!IsSpotsEnabled)
                return;
            Interlocked.Increment(ref _pendingRedrawRequests);
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (_spotsForPanadapter)
                {
                    RedrawAllSpots();
                    Interlocked.Decrement(ref _pendingRedrawRequests);
                }
            }));
        }
        private void RedrawAllSpots()
        {
            if (_panHeight == 0)
                return;
            RenderedSpotsForLevel.Clear();

            // Reset collapsed spots before redrawing.
            foreach (CollapsedSpotViewModel spot in CollapsedSpotForPanadapter)
            {
                // Mark all collapsed spots as not rendered
                spot.IsRendered = false;

                // Mark any collapsed spots as not expanded
                spot.IsExpanded = false;

                // Unassign any spots with max priorities
                spot.SpotWithMaxPriority = null;

                // Clear list of spots to add.
                spot.SpotsToAdd.Clear();
            }

            foreach (SpotViewModel s in _spotsForPanadapter)
            {
                DrawSingleSpot(s);
            }

            // Only want to do this section of the method if no further redraws are requested.
            if (_pendingRedrawRequests > 1)
                return;

            foreach (CollapsedSpotViewModel spot in CollapsedSpotForPanadapter)
            {
                // Fire removal events to update UI for any collapsed spots not used in this redraw.
                if (!spot.IsRendered)
                {
                    OnCollapsedSpotVMRemoved(new CollapsedSpotVMEventArgs() { CollapsedSpotVM = spot });
                }
                else
                {
                    // this is to address the issue of the count being updated with every redraw
                    if (spot.UpperBoundX > 0 && spot.LowerBoundX < _panWidth)
                    {
                        spot.Count = spot.SpotsToAdd.Count;
                    }
                }
            }

            // Remove any collapsed spots still marked as unrendered.
            CollapsedSpotForPanadapter.RemoveAll(x => x.IsRendered == false);
        }

        void DrawSingleSpot(SpotViewModel s)
        {
            // 1. If spots are disabled, collapse the spot and return early (save some processing)
            if (!IsSpotsEnabled)
            {
                s.IsCollapsed = true;
                return;
            }

            // 2. Remove any spots that should not be on the panadapter at all due to frequency constraints
            if (s.Frequency < _panafallViewModel.LowFreq || s.Frequency > _panafallViewModel.HighFreq)
            {
                s.IsCollapsed = true;
                return;
            }

            // 3. Compute x position
            double xPosition = _panafallViewModel.FreqToPixel(s.Frequency);

            // 4. Compute boundaries of spot
            double halfWidth = s.EstimatedWidth / 2;

            // 5. Compute x-bounds for entire spot (helpful for detecting collisions)
            // And, add whitespace around spot text to ensure everything is legible.
            double lowerBoundX = xPosition - halfWidth;
            double upperBoundX = xPosition + halfWidth;

            // 6. Compute foreground and background colors based on selected settings
            SetForegroundAndBackgroundColor(s);

            double expandedLowerBoundX = lowerBoundX - HORIZONTAL_SPOT_PADDING_PX;
            double expandedUpperBoundX = upperBoundX + HORIZONTAL_SPOT_PADDING_PX;

            // 7. Compute first level that currently has space for the spot. This represents a vertical position in which the spot will not collide with a previously drawn spot.
            int firstOpenLevelForSpot = GetFirstOpenLevelForSpot(expandedLowerBoundX, expandedUpperBoundX);

            // Determine the Y position based of the level.
            double yPosition = _panHeight - s.EstimatedHeight - (StartingHeightPercentage / 100 * (_panHeight - s.EstimatedHeight)) - (firstOpenLevelForSpot * (s.EstimatedHeight + VERTICAL_SPOT_PADDING_PX));


            // 8. If an open level exists, continue with drawing the single spot.
            if (firstOpenLevelForSpot != MaxLevel)
            {
                // Update spot positions accordingly for the level it is expected to be drawn on.
                s.UpdatePosition(lowerBoundX, yPosition);
                s.IsCollapsed = false;
                s.XPosition = xPosition;
                s.Level = firstOpenLevelForSpot;
                s.LowerBoundX = lowerBoundX;
                s.UpperBoundX = upperBoundX;

                if (upperBoundX >= 0 && lowerBoundX <= _panWidth)
                {
                    // Add the spot to the list of rendered spots for the level its assigned to for proper spot collapsing detection logic
                    if (!RenderedSpotsForLevel.ContainsKey(firstOpenLevelForSpot))
                        RenderedSpotsForLevel[firstOpenLevelForSpot] = new List<SpotViewModel>();
                    RenderedSpotsForLevel[firstOpenLevelForSpot].Add(s);
                }
            }
            // 9. If there isn't an open level, collapsed the spot into another spot
            else
            {
                // 11. Check to see if there are any already-rendered collapsed spots that we can add this spot to
                CollapsedSpotViewModel renderedCollapsedSpotForBounds = GetAnyRenderedCollapsedSpotsInThisLocationForLevel(firstOpenLevelForSpot, expandedLowerBoundX, expandedUpperBoundX);

                if (renderedCollapsedSpotForBounds != null)
                {
                    s.IsCollapsed = true;
                    renderedCollapsedSpotForBounds.IsRendered = true;
                    renderedCollapsedSpotForBounds.SpotsToAdd.Add(s);
                    if (renderedCollapsedSpotForBounds.SpotWithMaxPriority == null || s.Priority > renderedCollapsedSpotForBounds.SpotWithMaxPriority.Priority)
                    {
                        renderedCollapsedSpotForBounds.SpotWithMaxPriority = s;
                    }

                    SetForegroundAndBackgroundColorForCollapsedSpot(renderedCollapsedSpotForBounds);
                }
                else
                {
                    List<SpotViewModel> renderedUncollapsedSpotsForBounds = GetAllRenderedUncollapsedSpotsInThisLocationForLevel(firstOpenLevelForSpot, expandedLowerBoundX, expandedUpperBoundX);

                    if (renderedUncollapsedSpotsForBounds.Count > 0)
                    {
                        // Mark spots as collapsed
                        renderedUncollapsedSpotsForBounds.ForEach(x => x.IsCollapsed = true);
                        s.IsCollapsed = true;


                        // Check for existing unused collapsed spots that could accommodate the collapsed spots
                        List<CollapsedSpotViewModel> unrenderedCollapsedSpotsForBounds = GetAllUnrenderedCollapsedSpotsInThisLocationForLevel(firstOpenLevelForSpot, expandedLowerBoundX, expandedUpperBoundX);

                        // Grab the first one and reuse it, if there is one available.
                        if (unrenderedCollapsedSpotsForBounds.Count > 0)
                        {
                            CollapsedSpotViewModel collapsedSpot = unrenderedCollapsedSpotsForBounds.First();

                            foreach (SpotViewModel spotsToBeAdded in renderedUncollapsedSpotsForBounds)
                            {
                                collapsedSpot.SpotsToAdd.Add(spotsToBeAdded);
                            }
                            collapsedSpot.SpotsToAdd.Add(s);

                            if (collapsedSpot.SpotWithMaxPriority == null || s.Priority > collapsedSpot.SpotWithMaxPriority.Priority)
                            {
                                collapsedSpot.SpotWithMaxPriority = s;
                            }

                            SetForegroundAndBackgroundColorForCollapsedSpot(collapsedSpot);

                            collapsedSpot.Level = firstOpenLevelForSpot;
                            collapsedSpot.IsRendered = true;

                            // Recalculate static boundaries for a slight performance improvement when detecting collisions
                            double newCollapsedSpotLowerBoundX = xPosition - (collapsedSpot.EstimatedWidth / 2);
                            collapsedSpot.LowerBoundX = newCollapsedSpotLowerBoundX - HORIZONTAL_SPOT_PADDING_PX;
                            collapsedSpot.UpperBoundX = xPosition + (collapsedSpot.EstimatedWidth / 2) + HORIZONTAL_SPOT_PADDING_PX;

                            collapsedSpot.YPositionForLevel = yPosition;

                            // Recompute position after determining the new actual size of the collapsed spot.
                            collapsedSpot.UpdatePosition(newCollapsedSpotLowerBoundX, yPosition);
                        }
                        else
                        {
                            // Create a new collapsed spot
                            CollapsedSpotViewModel newCollapsedSpot = new CollapsedSpotViewModel(_fontSize);

                            foreach (SpotViewModel spotsToBeAdded in renderedUncollapsedSpotsForBounds)
                            {
                                newCollapsedSpot.SpotsToAdd.Add(spotsToBeAdded);
                            }
                            newCollapsedSpot.SpotsToAdd.Add(s);


                            if (newCollapsedSpot.SpotWithMaxPriority == null || s.Priority > newCollapsedSpot.SpotWithMaxPriority.Priority)
                            {
                                newCollapsedSpot.SpotWithMaxPriority = s;
                            }

                            SetForegroundAndBackgroundColorForCollapsedSpot(newCollapsedSpot);

                            newCollapsedSpot.Level = firstOpenLevelForSpot;
                            newCollapsedSpot.IsRendered = true;

                            // Recalculate static boundaries for a slight performance improvement when detecting collisions
                            double newCollapsedSpotLowerBoundX = xPosition - (newCollapsedSpot.EstimatedWidth / 2);
                            newCollapsedSpot.LowerBoundX = newCollapsedSpotLowerBoundX - HORIZONTAL_SPOT_PADDING_PX;
                            newCollapsedSpot.UpperBoundX = xPosition + (newCollapsedSpot.EstimatedWidth / 2) + HORIZONTAL_SPOT_PADDING_PX;

                            newCollapsedSpot.YPositionForLevel = yPosition;
                            

                            // Recompute position after determining the new actual size of the collapsed spot.
                            CollapsedSpotForPanadapter.Add(newCollapsedSpot);
                            newCollapsedSpot.UpdatePosition(newCollapsedSpotLowerBoundX, yPosition);
                            OnCollapsedSpotVMAdded(new CollapsedSpotVMEventArgs() { CollapsedSpotVM = newCollapsedSpot});
                        }
                    }
                    else
                    {
                        s.UpdatePosition(lowerBoundX, yPosition);
                        s.IsCollapsed = false;
                        s.XPosition = xPosition;
                        s.Level = firstOpenLevelForSpot;
                        s.LowerBoundX = lowerBoundX;
                        s.UpperBoundX = expandedUpperBoundX;

                        if (upperBoundX >= 0 && lowerBoundX <= _panWidth)
                        {
                            // Add the spot to the list of rendered spots for the level its assigned to for proper spot collapsing detection logic
                            if (!RenderedSpotsForLevel.ContainsKey(firstOpenLevelForSpot))
                                RenderedSpotsForLevel[firstOpenLevelForSpot] = new List<SpotViewModel>();
                            RenderedSpotsForLevel[firstOpenLevelForSpot].Add(s);
                        }

                    }
                }
            }
        }

        private void SetForegroundAndBackgroundColorForCollapsedSpot(CollapsedSpotViewModel c)
        {
            // No need to acknowledge _isOverrideColorsEnabled, _isOverrideBackgroundColorsEnabled, and _isOverrideToAutoBackground Colors Enabled; that was done when the 
            // spot was added to the CollapsedSpotViewModel.

            c.Color = c.SpotWithMaxPriority.Color;
            c.BackgroundColor = c.SpotWithMaxPriority.BackgroundColor;
        }

        private void SetForegroundAndBackgroundColor(SpotViewModel s)
        {
            if (_isOverrideColorsEnabled)
            {
                s.Color = _colorDefault;
            }
            else
            {
                s.Color = s.AssignedColor;
            }

            if (_isOverrideBackgroundColorsEnabled && !_isOverrideToAutoBackgroundColorEnabled)
            {
                s.BackgroundColor = _backgroundColorDefault;
            }
            else if (_isOverrideToAutoBackgroundColorEnabled || s.AssignedBackgroundColor == null)
            {
                s.BackgroundColor = s.AutoBackgroundColor;
            }
            else if (s.AssignedBackgroundColor != null)
            {
                s.BackgroundColor = s.AssignedBackgroundColor;
            }
        }

        private List<SpotViewModel> GetAllRenderedUncollapsedSpotsInThisLocationForLevel(int level, double lowerBoundX, double upperBoundX)
        {
            List<SpotViewModel> listOfRenderedUncollapsedSpots = new List<SpotViewModel>();
            if (!RenderedSpotsForLevel.ContainsKey(level))
                return listOfRenderedUncollapsedSpots;
            foreach (SpotViewModel s in RenderedSpotsForLevel[level])
            {
                if (!s.IsCollapsed && SpotsOverlap(lowerBoundX, upperBoundX, s.LowerBoundX, s.UpperBoundX))
                {
                    listOfRenderedUncollapsedSpots.Add(s);
                }
            }

            return listOfRenderedUncollapsedSpots;
        }

        private CollapsedSpotViewModel GetAnyRenderedCollapsedSpotsInThisLocationForLevel(int level, double lowerBoundX, double upperBoundX)
        {
            // traverse all rendered CollapsedSpots to find any at this location
            foreach (CollapsedSpotViewModel s in CollapsedSpotForPanadapter)
            {
                // Make sure the collapsed spot has actually been rendered, and is on the correct level.
                if (s.IsRendered && s.Level == level && SpotsOverlap(lowerBoundX, upperBoundX, s.LowerBoundX, s.UpperBoundX))
                {
                    return s;
                }
            }

            return null;
        }

        private List<CollapsedSpotViewModel> GetAllUnrenderedCollapsedSpotsInThisLocationForLevel(int level, double lowerBoundX, double upperBoundX)
        {
            List<CollapsedSpotViewModel> allUnrenderedCollapsedSpotsForLevel = new List<CollapsedSpotViewModel>();

            // traverse all unrendered CollapsedSpots to find any at this location
            foreach (CollapsedSpotViewModel s in CollapsedSpotForPanadapter)
            {
                // Make sure the collapsed spot has not been rendered, and is on the correct level.
                if (!s.IsRendered && s.Level == level && SpotsOverlap(lowerBoundX, upperBoundX, s.LowerBoundX, s.UpperBoundX))
                {
                    allUnrenderedCollapsedSpotsForLevel.Add(s);
                }
            }

            return allUnrenderedCollapsedSpotsForLevel;
        }


        private int GetFirstOpenLevelForSpot( double newSpotLowerBoundX, double newSpotUpperBoundX)
        {
            for (int i = 0; i < MaxLevel; ++i)
            {
                // Get first level without a spot currently at this location already rendered.
                if (IsRangeAvailableForLevel(newSpotLowerBoundX, newSpotUpperBoundX, i))
                {
                    return i;
                }
            }
            return MaxLevel;
        }

        private bool IsRangeAvailableForLevel(double newSpotLowerBoundX, double newSpotUpperBoundX, int level)
        {
            // If there are no rendered spots on the specified level, then we've found the level we want.
            if (!RenderedSpotsForLevel.ContainsKey(level))
            {
                return true;
            }

            // Return true if there are no colliding spots in the specified range.
            foreach (SpotViewModel s in RenderedSpotsForLevel[level])
            {
                if (SpotsOverlap(newSpotLowerBoundX, newSpotUpperBoundX, s.LowerBoundX, s.UpperBoundX))
                {
                    return false;
                }
            }

            return true;
        }

        public bool IsSpotInRangeForAnyLevel(double lowerBoundX, double upperBoundX)
        {
            foreach (List<SpotViewModel> spotList in RenderedSpotsForLevel.Values)
            {
                foreach (SpotViewModel s in spotList)
                {
                    if (SpotsOverlap(lowerBoundX, upperBoundX, s.LowerBoundX, s.UpperBoundX))
                        return true;
                }

            }
            return false;
        }

        private bool SpotsOverlap(double lowerBound1, double upperBound1, double lowerBound2, double upperBound2)
        {
            if (lowerBound1 >= lowerBound2 && lowerBound1 <= upperBound2
                || upperBound1 >= lowerBound2 && upperBound1 <= upperBound2 || lowerBound2 >= lowerBound1 && lowerBound2 <= upperBound1
                || upperBound2 >= lowerBound1 && upperBound2 <= upperBound1
                )
            {
                return true;
            }

            return false;
        }
    }
    
    public class SpotVMEventArgs : EventArgs
    {
        public SpotViewModel SpotVM { get; set; }
    }

    public class CollapsedSpotVMEventArgs : EventArgs
    {
        public CollapsedSpotViewModel CollapsedSpotVM { get; set; }
    }

    public class SortedList<T> : List<T>
    {
        public new void Add(T item)
        {
            int index = this.BinarySearch(item);
            this.Insert(index >= 0 ? index : ~index, item);
        }
    }
}
