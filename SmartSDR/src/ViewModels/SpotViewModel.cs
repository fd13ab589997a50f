/*
 * Wraps a single spot for display. The constructor copies the spot's callsign, frequency,
 * priority, colors, comment and timestamp into bindable properties, then listens to the spot's
 * PropertyChanged so later changes flow through the same setters. Setting Color recomputes
 * AutoBackgroundColor from the color's luminance, and that value serves as the background when the
 * spot has none of its own. The callsign's on-screen size is measured asynchronously on the UI
 * dispatcher whenever the callsign or font size changes. Clicks and parameter changes go out
 * through static events shared by all instances, and instances sort by Priority.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Globalization;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Xml.Linq;
using static System.Windows.Forms.AxHost;
using System.Runtime.ConstrainedExecution;

namespace SmartSDR.ViewModels
{
    public class SpotViewModel : ObservableObject, IComparable<SpotViewModel>
    {
        #region Private members

        private double _frequency;
        private string _callsign;
        private int _priority;
        private string _comment;
        private string _color;
        private string _backgroundColor;
        private string _timestampFriendlyStr;
        private int _fontSize;
        private Thickness _margin;
        private ICommand _spotClickedCommand;
        #endregion

        #region Public members

        /// <summary>
        /// Static, so one subscription receives clicks from every spot; the sender is the clicked
        /// instance, and SpotVMEventArgs.SpotVM carries it again.
        /// </summary>
        public static EventHandler<SpotVMEventArgs> SpotClicked;
        /// <summary>
        /// Static; raised after every PropertyChanged notice from the wrapped spot, whichever
        /// property it names.
        /// </summary>
        public static EventHandler<EventArgs> SpotParamChanged;
        /// <summary>
        /// The bounds start inverted, with lower at int.MaxValue and upper at int.MinValue, so the
        /// range is empty until something assigns them; this class never reads or writes them
        /// itself.
        /// </summary>
        public double LowerBoundX { get; set; } = int.MaxValue;
        public double UpperBoundX { get; set; } = int.MinValue;

        #endregion

        #region Constructors

        /// <summary>
        /// Spots start collapsed until IsCollapsed is set to false.
        /// </summary>
        private bool _isCollapsed = true;

        public SpotViewModel(Spot spot, int spotFontSize)
        {
            Spot = spot;

            // Later changes to the spot arrive through Spot_PropertyChanged, which copies them
            // into the same properties set below.
            spot.PropertyChanged += Spot_PropertyChanged;

            Id = spot.Index;
            Callsign = spot.Callsign;
            Frequency = spot.RXFrequency;
            Priority = spot.Priority;

            // FontSize is set after Callsign because its setter remeasures _callsign. The setter
            // only does that when the size differs from the initial 0.
            FontSize = spotFontSize;

            TimestampFriendlyStr = DateTimeToFriendlyTimestamp(spot.Timestamp);

            // Color must be assigned before BackgroundColor below, because the Color setter is
            // what computes AutoBackgroundColor. A null or empty color falls back to a fixed
            // default string.
            if(String.IsNullOrEmpty(spot.Color))
            {
                Color = "#FFFF00";
                AssignedColor = "#FFFF00";
            }
            else
            {
                Color = spot.Color;
                AssignedColor = spot.Color;
            }

            // Without a background of its own, the spot shows the auto background derived from
            // Color, and AssignedBackgroundColor stays null to record that none was given.
            if (String.IsNullOrEmpty(spot.BackgroundColor))
            {
                BackgroundColor = AutoBackgroundColor;
                AssignedBackgroundColor = null;
            }
            else
            {
                AssignedBackgroundColor = spot.BackgroundColor;
                BackgroundColor = spot.BackgroundColor;
            }

            // Only null triggers the fallback; an empty comment is kept. The fallback formats the
            // frequency with six decimals in the current culture, so 14.0745 becomes 14.074500, or
            // 14,074500 where the decimal separator is a comma.
            if (spot.Comment == null)
            {
                Comment = spot.RXFrequency.ToString("f6");
            }
            else
            {
                Comment = spot.Comment;
            }

            // The measurement is queued, so EstimatedWidth and EstimatedHeight may still be 0 when
            // the constructor returns.
            UpdateSizeByCallsign(spot.Callsign);
        }

        /// <summary>
        /// The work is queued with BeginInvoke so that WPF text measurement happens on the UI
        /// thread. FontSize is read when the queued work runs, not when it is queued.
        /// </summary>
        private void UpdateSizeByCallsign(string callsign)
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                Size spotSize = GetEstimatedTextBlockSizeForContent(callsign, _defaultTextBlock);
                EstimatedWidth = spotSize.Width;
                EstimatedHeight = spotSize.Height;
            });
        }

        /// <summary>
        /// Each recognised property is copied through its setter so bindings update. A Color change
        /// updates only AssignedColor, leaving Color and the auto background as they are.
        /// </summary>
        private void Spot_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Notices from anything other than a Spot are ignored entirely, including the
            // SpotParamChanged raise at the end.
            if (!(sender is Spot spot)) return;
            switch (e.PropertyName)
            {
                case nameof(spot.Callsign):
                    // The new callsign is passed directly, so measuring before the Callsign
                    // property is updated still uses the right text.
                    UpdateSizeByCallsign(spot.Callsign);
                    Callsign = spot.Callsign;
                    break;
                case nameof(spot.RXFrequency):
                    Frequency = spot.RXFrequency;
                    break;
                case nameof(spot.Color):
                    AssignedColor = spot.Color;
                    break;
                case nameof(spot.Priority):
                    Priority = spot.Priority;
                    break;
                case nameof(spot.Comment):
                    Comment = spot.Comment;
                    break;
                case nameof(spot.Timestamp):
                    TimestampFriendlyStr = DateTimeToFriendlyTimestamp(spot.Timestamp);
                    break;
            }
            // Raised for every notice from the spot, even for property names that none of the
            // cases handle.
            OnSpotParamChanged(EventArgs.Empty);
        }

        private string DateTimeToFriendlyTimestamp(DateTime timestamp)
        {
            // The slashes and colons are the culture's date and time separators. Z is not a format
            // specifier, so it is copied literally. The timestamp is formatted as given, with no
            // time-zone conversion.
            return timestamp.ToString("yyyy/MM/dd HH:mm:ssZ");
        }

        /// <summary>
        /// Uses linear scRGB channels, so pure blue yields 0.0722 and gets the light background,
        /// while pure green yields 0.7152 and gets defaultLongLight.
        /// </summary>
        private string ColorToAutoBackgroundColor(string foregroundColor)
        {
            string defaultLongLight = "#AA344B60";
            string lightBackgroundColor = "#88E8E8E8";

            Color fc = new Color();

            // Attempt to parse the foreground color from string to Color.
            // A defaultLongLight is returned in case of failure.
            try
            {
                fc = (Color)ColorConverter.ConvertFromString(foregroundColor);
            }
            catch (Exception e)
            {
                return defaultLongLight;
            }

            // Calculate the luminance of the foreground color on a scale that goes
            // from 0 to 1.
            double yiq = ((0.2126 * fc.ScR + 0.7152 * fc.ScG + 0.0722 * fc.ScB));

            // If its luminance is below 25%, return a light background color.
            if (yiq < 0.25)
            {
                return lightBackgroundColor;
            }


            return defaultLongLight;
        }

        public void UpdatePosition(double x, double y)
        {
            // The int casts truncate toward zero, so 12.7 becomes 12 and -3.5 becomes -3. The
            // Margin setter raises a notice only when the result differs.
            Margin = new Thickness((int)x, (int)y, 0, 0);
        }

        #endregion

        #region Public properties

        public double Frequency
        {
            get { return _frequency; }
            private set
            {
                _frequency = value;
                RaisePropertyChanged("Frequency");
            }
        }

        public string Callsign
        {
            get { return _callsign; }
            private set
            {
                _callsign = value;
                RaisePropertyChanged("Callsign");
            }
        }

        public int Priority
        {
            get { return _priority; }
            set
            {
                _priority = value;
                RaisePropertyChanged("Priority");
            }
        }

        public string Comment
        {
            get { return _comment; }
            set
            {
                _comment = value;
                RaisePropertyChanged("Comment");
            }
        }

        /// <summary>
        /// Holds the spot's own foreground color, or the default when it had none. Unlike Color, it
        /// raises no change notice.
        /// </summary>
        public string AssignedColor { get; private set; }

        /// <summary>
        /// Null when the spot came without a background color.
        /// </summary>
        public string AssignedBackgroundColor { get; private set; }

        /// <summary>
        /// A new value recomputes AutoBackgroundColor before Color is announced, and an equal value
        /// does nothing. The first assignment always runs because _color starts null.
        /// </summary>
        public string Color
        {
            get { return _color; }
            set
            {
                if (_color != value)
                {
                    _color = value;
                    AutoBackgroundColor = ColorToAutoBackgroundColor(_color);
                    RaisePropertyChanged("Color");
                }
            }
        }

        /// <summary>
        /// Raises no change notice; only the Color setter refreshes it.
        /// </summary>
        public string AutoBackgroundColor { get; private set; }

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

        public string TimestampFriendlyStr
        {
            get { return _timestampFriendlyStr; }
            set
            {

                _timestampFriendlyStr = value;
                RaisePropertyChanged("TimestampFriendlyStr");

            }
        }

        public Spot Spot { get; private set; }

        public int Id { get; set; }

        /// <summary>
        /// Filled in asynchronously by UpdateSizeByCallsign, and 0 until the first measurement
        /// runs. No change notice is raised.
        /// </summary>
        public double EstimatedWidth { get; private set; }

        public double EstimatedHeight { get; private set; }

        public double XPosition { get; set; }

        public int Level { get; set; }

        /// <summary>
        /// A changed size remeasures the current callsign before the new size is announced.
        /// </summary>
        public int FontSize
        {
            get { return _fontSize; }
            set
            {
                if (_fontSize != value)
                {
                    _fontSize = value;
                    UpdateSizeByCallsign(_callsign);
                    RaisePropertyChanged("FontSize");
                }
            }
        }

        public bool IsCollapsed
        {
            get { return _isCollapsed; }
            set
            {
                if (_isCollapsed != value)
                {
                    _isCollapsed = value;
                    RaisePropertyChanged("IsCollapsed");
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

        /// <summary>
        /// Created on first read and reused afterwards. The command parameter is ignored, and the
        /// click is reported through the static SpotClicked event.
        /// </summary>
        public ICommand SpotClickedCommand
        {
            get
            {
                if (_spotClickedCommand == null)
                {
                    _spotClickedCommand = new RelayCommand<object>((param) =>
                    {
                        OnSpotClicked(new SpotVMEventArgs() { SpotVM = this });
                    });
                }
                return _spotClickedCommand;
            }
            set { _spotClickedCommand = value; }
        }

        private void OnSpotClicked(SpotVMEventArgs e)
        {
            SpotClicked?.Invoke(this, e);
        }

        private void OnSpotParamChanged(EventArgs e)
        {
            SpotParamChanged?.Invoke(this, e);
        }

        private ICommand _spotRemoveCommand;
        /// <summary>
        /// Built lazily like SpotClickedCommand. Executing it asks the wrapped Spot to remove
        /// itself and does nothing else here.
        /// </summary>
        public ICommand SpotRemoveCommand
        {
            get
            {
                if (_spotRemoveCommand == null)
                {
                    _spotRemoveCommand = new RelayCommand<object>((param) =>
                    {
                        Spot.Remove();
                    });
                }
                return _spotRemoveCommand;
            }
            set { _spotRemoveCommand = value; }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Shared by all instances and used only for its default font family, style, weight and
        /// stretch; the size comes from this instance's FontSize instead.
        /// </summary>
        private static TextBlock _defaultTextBlock = new TextBlock();
        /// <summary>
        /// Lays the content out with FormattedText and returns the resulting width and height,
        /// which gives the text's box without creating a visual.
        /// </summary>
        private Size GetEstimatedTextBlockSizeForContent(string content, TextBlock textBlock)
        {
            FormattedText ft = new FormattedText
                                            (
                                                content,
                                                CultureInfo.CurrentCulture,
                                                FlowDirection.LeftToRight,
                                                new Typeface(
                                                    textBlock.FontFamily,
                                                    textBlock.FontStyle,
                                                    textBlock.FontWeight,
                                                    textBlock.FontStretch),
                                                FontSize,
                                                System.Windows.Media.Brushes.Black,
                                                new NumberSubstitution()
                                            );

            // returning calculated text size
            return new Size(ft.Width, ft.Height);
        }

        #endregion

        #region IComparable implementation

        /// <summary>
        /// Orders by Priority ascending: a spot of priority 3 compared with one of 5 returns -1,
        /// and equal priorities compare as 0 whatever else differs.
        /// </summary>
        public int CompareTo(SpotViewModel other)
        {
            if (this.Priority > other.Priority)
                return 1;
            if (this.Priority == other.Priority)
                return 0;
            return -1;
        }

        #endregion
    }
}
