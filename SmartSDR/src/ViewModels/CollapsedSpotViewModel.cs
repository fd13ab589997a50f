/*
 * Holds the state of one label that replaces a group of overlapping spots on a single level. That
 * state is the spots it stands for, the spot that lends its colours, its level and horizontal
 * bounds, and its on-screen margin. Each bindable property raises a change notification only when
 * its value actually changes. EstimatedWidth takes the label's width from the size table in
 * PanSpotManager, chosen by the number of digits in the spot count.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// A label standing for several spots that overlap on one level of the panadapter
    /// </summary>
    public class CollapsedSpotViewModel : ObservableObject
    {
        #region Private members

        private int _fontSize;
        private int _count;
        private string _color;
        private string _backgroundColor;
        private bool _isExpanded;
        private Thickness _margin;

        #endregion

        #region Constructors

        public CollapsedSpotViewModel(int fontSize)
        {
            _fontSize = fontSize;
        }

        #endregion

        #region Public properties

        /// <summary>The spots this label stands for</summary>
        public ObservableCollection<SpotViewModel> SpotsToAdd { get; } = new ObservableCollection<SpotViewModel>();

        /// <summary>The spot whose colors the label takes</summary>
        public SpotViewModel SpotWithMaxPriority { get; set; }

        public bool IsRendered { get; set; }

        public int Level { get; set; }

        /// <summary>
        /// The bounds start inverted, lower at int.MaxValue and upper at int.MinValue, so
        /// LowerBoundX exceeds UpperBoundX until both are set.
        /// </summary>
        public double LowerBoundX { get; set; } = int.MaxValue;

        public double UpperBoundX { get; set; } = int.MinValue;

        public double YPositionForLevel { get; set; }

        /// <summary>
        /// Width of the label for its count of spots, from the sizes precomputed for the current font
        /// </summary>
        public double EstimatedWidth
        {
            get
            {
                Dictionary<int, Size> sizes = PanSpotManager.collapsedSpotSizes;
                // Until the size table exists, the width is reported as 0.
                if (sizes == null)
                    return 0;
                // The digit count is capped at the table's Count minus one. With a table of 4
                // entries, 7 spots give 1 digit, 12 give 2, and 12345 give 5 capped to 3. A
                // missing key yields a width of 0.
                int digits = System.Math.Min(SpotsToAdd.Count.ToString().Length, sizes.Count - 1);
                return sizes.TryGetValue(digits, out Size size) ? size.Width : 0;
            }
        }

        public int Count
        {
            get { return _count; }
            set
            {
                // This equality guard, repeated in every setter below, keeps bindings from being
                // refreshed on a value that did not change.
                if (_count != value)
                {
                    _count = value;
                    RaisePropertyChanged("Count");
                }
            }
        }

        public int FontSize
        {
            get { return _fontSize; }
            set
            {
                if (_fontSize != value)
                {
                    _fontSize = value;
                    RaisePropertyChanged("FontSize");
                }
            }
        }

        public string Color
        {
            get { return _color; }
            set
            {
                if (_color != value)
                {
                    _color = value;
                    RaisePropertyChanged("Color");
                }
            }
        }

        public string BackgroundColor
        {
            get { return _backgroundColor; }
            set
            {
                if (_backgroundColor != value)
                {
                    _backgroundColor = value;
                    RaisePropertyChanged("BackgroundColor");
                }
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    RaisePropertyChanged("IsExpanded");
                }
            }
        }

        public Thickness Margin
        {
            get { return _margin; }
            set
            {
                if (_margin != value)
                {
                    _margin = value;
                    RaisePropertyChanged("Margin");
                }
            }
        }

        public void UpdatePosition(double x, double y)
        {
            // The position is truncated to whole pixels, so 12.7 becomes 12. Right and bottom are
            // 0, which places the label by its top-left corner.
            Margin = new Thickness((int)x, (int)y, 0, 0);
        }

        #endregion
    }
}
