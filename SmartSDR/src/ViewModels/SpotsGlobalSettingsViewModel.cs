/*
 * Holds the global spot display settings and persists them as they change. Every public setter
 * stores the value, raises a change notice and writes it to the application settings, saving
 * immediately. RestoreSettings loads the stored values back through those same setters, so
 * restoring also rewrites and saves each setting, ten saves in all. It also fills in fixed color
 * strings when the stored ones are empty. Until RestoreSettings runs, the properties hold type
 * defaults, except MaxLevel, which starts at 5.
 */
using Flex.UiWpfFramework.Mvvm;
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows;
using SmartSDR.Properties;


namespace SmartSDR.ViewModels
{
    public class SpotsGlobalSettingsViewModel : ObservableObject
    {
        #region Private members

        // State variables
        private bool _isSpotsEnabled;
        private int _fontSize;
        private double _startingHeightPercentage;
        private bool _isOverrideColorsEnabled;
        private bool _isOverrideBackgroundColorsEnabled;
        private bool _isOverrideToAutoBackgroundColorEnabled;
        private string _colorDefault;
        private string _backgroundColorDefault;
        private int _backgroundOpacity;
        /// <summary>
        /// No range or null checks apply: whatever is assigned is stored and saved as is. As with
        /// every setter here, each assignment calls Save, so setting several properties in a row
        /// saves once per property.
        /// </summary>
        public bool IsSpotsEnabled
        {
            set
            {
                _isSpotsEnabled = value;
                RaisePropertyChanged("IsSpotsEnabled");
                Settings.Default.IsSpotsEnabled = _isSpotsEnabled;
                Settings.Default.Save();
            }
            get
            {
                return _isSpotsEnabled;
            }
        }

        /// <summary>
        /// 5 applies only until RestoreSettings replaces it with the stored value.
        /// </summary>
        private int _maxLevel = 5;
        public int MaxLevel
        {
            get { return _maxLevel; }
            set
            {
                _maxLevel = value;
                RaisePropertyChanged("MaxLevel");
                Settings.Default.SpotsMaxLevel = _maxLevel;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Unlike the other setters, this one saves before raising the notice, so handlers already
        /// find the new value in the settings.
        /// </summary>
        public int FontSize
        {
            set
            {
                _fontSize = value;
                Settings.Default.SpotFontSize = _fontSize;
                Settings.Default.Save();
                RaisePropertyChanged("FontSize");
            }
            get { return _fontSize; }
        }

        /// <summary>
        /// Stored as given, without clamping to any range.
        /// </summary>
        public double StartingHeightPercentage
        {
            set
            {
                _startingHeightPercentage = value;
                RaisePropertyChanged("StartingHeightPercentage");
                Settings.Default.SpotsStartingHeightPercentage = _startingHeightPercentage;
                Settings.Default.Save();
            }
            get { return _startingHeightPercentage; }
        }

        public bool IsOverrideColorsEnabled
        {
            set
            {
                _isOverrideColorsEnabled = value;
                RaisePropertyChanged("IsOverrideColorsEnabled");
                Settings.Default.IsSpotsOverrideColorsEnabled = _isOverrideColorsEnabled;
                Settings.Default.Save();
            }
            get { return _isOverrideColorsEnabled; }
        }

        /// <summary>
        /// Persisted independently of IsOverrideColorsEnabled; neither setter reads or changes the
        /// other flag.
        /// </summary>
        public bool IsOverrideBackgroundColorsEnabled
        {
            set
            {
                _isOverrideBackgroundColorsEnabled = value;
                RaisePropertyChanged("IsOverrideBackgroundColorsEnabled");
                Settings.Default.IsSpotsOverrideBackgroundColorsEnabled = _isOverrideBackgroundColorsEnabled;
                Settings.Default.Save();
            }
            get { return _isOverrideBackgroundColorsEnabled; }
        }

        /// <summary>
        /// A third independent flag; nothing in this class relates it to the two override flags
        /// above.
        /// </summary>
        public bool IsOverrideToAutoBackgroundColorEnabled
        {
            set
            {
                _isOverrideToAutoBackgroundColorEnabled = value;
                RaisePropertyChanged("IsOverrideToAutoBackgroundColorEnabled");
                Settings.Default.IsSpotsOverrideToAutoBackgroundColorEnabled = _isOverrideToAutoBackgroundColorEnabled;
                Settings.Default.Save();
            }
            get { return _isOverrideToAutoBackgroundColorEnabled; }
        }

        public string ColorDefault
        {
            set
            {
                _colorDefault = value;
                RaisePropertyChanged("ColorDefault");
                Settings.Default.SpotsColorDefault = _colorDefault;
                Settings.Default.Save();
            }
            get { return _colorDefault; }
        }

        public string BackgroundColorDefault
        {
            set
            {
                _backgroundColorDefault = value;
                RaisePropertyChanged("BackgroundColorDefault");
                Settings.Default.SpotsBackgroundColorDefault = _backgroundColorDefault;
                Settings.Default.Save();
            }
            get { return _backgroundColorDefault; }
        }

        /// <summary>
        /// An int with no bounds check; the value is passed straight to the settings.
        /// </summary>
        public int BackgroundOpacity
        {
            set
            {
                _backgroundOpacity = value;
                RaisePropertyChanged("BackgroundOpacity");
                Settings.Default.SpotsBackgroundOpacity = _backgroundOpacity;
                Settings.Default.Save();
            }
            get { return _backgroundOpacity; }
        }

        #endregion

        /// <summary>
        /// Built once per instance at construction, each string going through BrushConverter.
        /// Replacing the list through the setter raises no change notice.
        /// </summary>
        public List<SolidColorBrush> MaestroSpotColors { get; set; } = new List<SolidColorBrush>
        {
            Brushes.White, // default
            (SolidColorBrush)(new BrushConverter().ConvertFrom("#FFFF7272")), // like, salmon
            (SolidColorBrush)(new BrushConverter().ConvertFrom("#FF52A9FF")), // dislike, turqoise
            (SolidColorBrush)(new BrushConverter().ConvertFrom("#FF00FF00")), // new, smootheme green
            (SolidColorBrush)(new BrushConverter().ConvertFrom("#FFFFFF00")), // focused, smootheme yellow
            (SolidColorBrush)(new BrushConverter().ConvertFrom("#FFE2BCFF")), // MFC, mauve
            (SolidColorBrush)(new BrushConverter().ConvertFrom("#FFEAC789")) // Ignore, sand
        };

        /// <summary>
        /// Mixes predefined Brushes entries with converted strings and is likewise built per
        /// instance; replacing it raises no notice.
        /// </summary>
        public List<SolidColorBrush> MaestroSpotBackgroundColors { get; set; } = new List<SolidColorBrush>
        {
            Brushes.White, // default
            Brushes.Gray,
            Brushes.Black,
            Brushes.DarkRed,
            (SolidColorBrush)(new BrushConverter().ConvertFrom("#FF52A9FF")), // turqoise
            (SolidColorBrush)(new BrushConverter().ConvertFrom("#FF00FF00")), // smootheme green
            (SolidColorBrush)(new BrushConverter().ConvertFrom("#FFFFFF00")), // smootheme yellow
            (SolidColorBrush)(new BrushConverter().ConvertFrom("#FFE2BCFF")), // mauve
            (SolidColorBrush)(new BrushConverter().ConvertFrom("#FFEAC789")) // sand
        };

        /// <summary>
        /// Loads nothing, so callers must call RestoreSettings to pull in the stored values.
        /// </summary>
        public SpotsGlobalSettingsViewModel() { }

        /// <summary>
        /// Each assignment goes through its public setter, so every restored value is written back
        /// and saved again, and bindings receive a change notice for each.
        /// </summary>
        public void RestoreSettings()
        {            
            MaxLevel = Settings.Default.SpotsMaxLevel;
            StartingHeightPercentage = Settings.Default.SpotsStartingHeightPercentage;
            IsSpotsEnabled = Settings.Default.IsSpotsEnabled;

            // A null or empty stored color is replaced by a fixed string. The setter then saves
            // that string, so the fallback becomes persistent.
            if (String.IsNullOrEmpty(Settings.Default.SpotsColorDefault))
            { 
                ColorDefault = "#FFFFFF00";
            }
            else
            {
                ColorDefault = Settings.Default.SpotsColorDefault;
            }

            IsOverrideColorsEnabled = Settings.Default.IsSpotsOverrideColorsEnabled;

            // The same fallback applies to the background default; later restores find the saved
            // string and skip this branch.
            if (String.IsNullOrEmpty(Settings.Default.SpotsBackgroundColorDefault))
            {
                BackgroundColorDefault = "#FF000000";
            }
            else
            {
                BackgroundColorDefault = Settings.Default.SpotsBackgroundColorDefault;
            }

            BackgroundOpacity = Settings.Default.SpotsBackgroundOpacity;
            IsOverrideBackgroundColorsEnabled = Settings.Default.IsSpotsOverrideBackgroundColorsEnabled;
            IsOverrideToAutoBackgroundColorEnabled = Settings.Default.IsSpotsOverrideToAutoBackgroundColorEnabled;

            // Restored last; as noted above, its setter saves before it notifies.
            FontSize = Settings.Default.SpotFontSize;
        }        
    }
}
