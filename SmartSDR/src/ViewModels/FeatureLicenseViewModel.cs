/*
 * Mirrors a radio's FeatureLicense into bindable properties for a WPF license screen, and turns
 * the license's feature list into two sorted lists of display names: permanent features and
 * included ones. The constructor subscribes to the radio's PropertyChanged and assigns
 * FeatureLicense, whose setter subscribes to the license's PropertyChanged, copies its values and
 * builds the lists. Later license changes arrive through License_PropertyChanged, which copies the
 * one named value and then recomputes the subscription name, end date and purchase buttons. Radio
 * changes that affect the hardware filter rebuild the lists, and Close detaches both handlers. Two
 * commands ask the radio to refresh its license state or send a license file's key text through
 * the license.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using SmartSDR.Utils.Wpf;

namespace SmartSDR.ViewModels
{
    public class FeatureLicenseViewModel : ObservableObject
    {
        /// <summary>
        /// Maps a raw feature name to the text shown for it. A key may hold several names, so
        /// panadapter_visuals adds two rows to a list from one license feature. A feature missing
        /// from this table falls back to the generated name built in FeatureDisplayNames.
        /// </summary>
        private static readonly Dictionary<string, string[]> s_featureDisplayNames = new()
        {
            { "alpha", new[] { "Alpha" } },
            { "auto_agc_t", new[] { "Auto AGC-T" } },
            { "auto_tune", new[] { "CW Auto Tune" } },
            { "autodx", new[] { "AutoDX" } },
            { "digital_voice_keyer", new[] { "Digital Voice Keyer (DVK)" } },
            { "div_esc", new[] { "Enhanced Signal Clarity (ESC)" } },
            { "filter_preset_conf", new[] { "User Configurable RX Filters" } },
            { "multiflex", new[] { "multiFLEX" } },
            { "navtex_wf", new[] { "NAVTEX Waveform" } },
            { "noise_floor", new[] { "Relative Noise Floor Scaling" } },
            { "noise_reduction", new[] { "Advanced Noise Mitigation" } },
            { "panadapter_visuals", new[] { "Band Plan/Band Edge Markers", "Display TX Filter on Panadapter" } },
            { "rapidm_dual", new[] { "RapidM Dual Modem" } },
            { "rapidm_logging", new[] { "RapidM Logging" } },
            { "rapidm_modem_option", new[] { "RapidM Modem Option" } },
            { "rapidm_single", new[] { "RapidM Single Modem" } },
            { "smartlink", new[] { "SmartLink" } },
            { "timed_tx", new[] { "Precision Time Stamping" } },
            { "wfp", new[] { "Waveform Processor" } },
        };

        /// <summary>
        /// Each predicate is evaluated against the current radio whenever the lists are rebuilt, so
        /// the answer can change while connected; Radio_PropertyChanged watches DiversityIsAllowed,
        /// CWDecodeAvailable and Model to trigger that rebuild. A feature with no entry here has no
        /// hardware requirement and passes the filter.
        /// </summary>
        private static readonly Dictionary<string, Func<Radio, bool>> s_featureHardwareRequirements = new()
        {
            // Features that require specific hardware to be supported are denoted below
            { "div_esc", radio => radio.DiversityIsAllowed },
            { "noise_floor", radio => radio.IsBigBend },
            { "autodx", radio => radio.CWDecodeAvailable },
        };

        /// <summary>
        /// Sorted display names of enabled, hardware-supported, non-alpha features whose
        /// IsPermanent is true; filled only by UpdateUnlockedFeatures.
        /// </summary>
        public SafeObservableCollection<string> UnlockedForeverFeatures { get; } = new();
        /// <summary>
        /// Same filter as UnlockedForeverFeatures but for features whose IsPermanent is false,
        /// shown under IncludedFeaturesGroupHeader.
        /// </summary>
        public SafeObservableCollection<string> IncludedFeatures { get; } = new();

        /// <summary>
        /// Serializes UpdateUnlockedFeatures, which is reached from the license setter, license
        /// events and radio events, so two rebuilds cannot interleave their Clear and Add calls on
        /// the same collection.
        /// </summary>
        private readonly object _updateFeaturesLock = new();

        private Radio _radio;
        private FeatureLicense _featureLicense;
        private bool _hasUnlockedFeatures;
        private bool _hasIncludedFeatures;
        private string _radioID;
        private DateTime _licenseIssueDate;
        private DateTime _licenseLastRefreshDate;
        private int _licenseHighestMajorVersion;
        private string _licenseRegion;
        private Feature _licenseFeatAlpha;
        private Feature _licenseFeatSmartlink;
        private Feature _licenseFeatMultiflex;
        private Feature _licenseFeatNAVTEX;
        private Feature _licenseFeatWfp;
        private Feature _licenseFeatNoiseFloor;
        private Feature _licenseFeatNoiseReduction;
        private Feature _licenseFeatDVK;
        private Feature _licenseFeatAutotune;
        private Feature _licenseFeatDivEsc;
        private Feature _licenseFeatRapidmLogging;
        private Feature _licenseFeatRapidmModemOption;
        private Feature _licenseFeatPanadapterVisuals;
        private Feature _licenseFeatFilterPresetConf;
        private Feature _licenseFeatAutoAgcT;
        private Feature _licenseFeatAutoDX;
        private DateTime _ssdrPlusExpiration;
        private DateTime _ssdrEarlyAccessExpiration;
        /// <summary>
        /// Starting text until UpdateSubscriptionInfo runs; the LicenseSubscriptionName setter
        /// ignores null or empty, so a non-empty name always stays in place.
        /// </summary>
        private string _licenseSubscriptionName = "SmartSDR Basic";
        private string _licenseSubscriptionEndDateString;
        private bool _isSmartSDRPlus;
        private bool _isSmartSDRPlusEA;
        private bool _canBuySsdrPlus;
        private bool _canBuySsdrPlusEa;
        /// <summary>
        /// Default button texts; UpdateSubscriptionInfo writes the same strings back when no
        /// renewal applies.
        /// </summary>
        private string _btnPlusContent = "Get SmartSDR+";
        private string _btnEaContent = "Get Early Access";
        private ICommand _licenseRefreshCommand;
        private bool _isRefreshingLicense;
        private ICommand _uploadLicenseFileCommand;

        /// <summary>
        /// Either argument may be null. With no radio, no radio handler is attached and
        /// IsSupportedByRadioHardware passes every feature. With no license, the FeatureLicense
        /// setter does nothing and every license-backed property keeps its default.
        /// </summary>
        public FeatureLicenseViewModel(Radio r, FeatureLicense l)
        {
            _radio = r;
            if (_radio != null)
                _radio.PropertyChanged += Radio_PropertyChanged;
            FeatureLicense = l;
        }

        public FeatureLicense FeatureLicense
        {
            get => _featureLicense;
            // A null value is ignored and the current license stays. A non-null value is stored,
            // its PropertyChanged is subscribed, each mirrored property is copied through its own
            // setter so bindings get change notifications, and the feature lists are rebuilt last,
            // once the copy is complete.
            set
            {
                if (value != null)
                {
                    lock (this)
                    {
                        _featureLicense = value;
                        var fl = _featureLicense;

                        fl.PropertyChanged += License_PropertyChanged;
                        RadioID = fl.RadioID;
                        LicenseIssueDate = fl.LicenseIssueDate;
                        LicenseLastRefreshDate = fl.LicenseLastRefreshDate;
                        IsSmartSDRPlus = fl.IsSmartSDRPlus;
                        IsSmartSDRPlusEA = fl.IsSmartSDRPlusEA;
                        SsdrPlusExpiration = fl.SsdrPlusExpiration;
                        SsdrEarlyAccessExpiration = fl.SsdrEarlyAccessExpiration;
                        LicenseHighestMajorVersion = fl.LicenseHighestMajorVersion;
                        LicenseRegion = fl.LicenseRegion;
                        LicenseFeatAlpha = fl.LicenseFeatAlpha;
                        LicenseFeatAutotune = fl.LicenseFeatAutotune;
                        LicenseFeatDivEsc = fl.LicenseFeatDivEsc;
                        LicenseFeatMultiflex = fl.LicenseFeatMultiflex;
                        LicenseFeatNAVTEX = fl.LicenseFeatNAVTEX;
                        LicenseFeatNoiseFloor = fl.LicenseFeatNoiseFloor;
                        LicenseFeatNoiseReduction = fl.LicenseFeatNoiseReduction;
                        LicenseFeatSmartlink = fl.LicenseFeatSmartlink;
                        LicenseFeatDVK = fl.LicenseFeatDVK;
                        LicenseFeatWFP = fl.LicenseFeatWFP;
                        LicenseFeatRapidmLogging = fl.LicenseFeatRapidmLogging;
                        LicenseFeatRapidmModemOption = fl.LicenseFeatRapidmModemOption;
                        LicenseFeatPanadapterVisuals = fl.LicenseFeatPanadapterVisuals;
                        LicenseFeatFilterPresetConf = fl.LicenseFeatFilterPresetConf;
                        LicenseFeatAutoAgcT = fl.LicenseFeatAutoAgcT;
                        LicenseFeatAutoDX = fl.LicenseFeatAutoDX;

                        // Runs after the copy, under the instance lock and then under
                        // _updateFeaturesLock inside the call.
                        UpdateUnlockedFeatures();
                    }
                }
            }
        }

        /// <summary>
        /// The cases use nameof on this class's own properties, so they match only when the license
        /// raises the same property names. Any name, matched or not, still reaches
        /// UpdateSubscriptionInfo at the end, which reads the mirrored flags and expiration dates.
        /// </summary>
        private void License_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var fl = _featureLicense;
            if (fl == null)
                return;

            switch (e.PropertyName)
            {
                case nameof(RadioID):
                    RadioID = fl.RadioID;
                    break;
                case nameof(LicenseIssueDate):
                    LicenseIssueDate = fl.LicenseIssueDate;
                    break;
                case nameof(LicenseLastRefreshDate):
                    LicenseLastRefreshDate = fl.LicenseLastRefreshDate;
                    break;
                case nameof(SsdrPlusExpiration):
                    SsdrPlusExpiration = fl.SsdrPlusExpiration;
                    break;
                case nameof(SsdrEarlyAccessExpiration):
                    SsdrEarlyAccessExpiration = fl.SsdrEarlyAccessExpiration;
                    break;
                // A change to either subscription flag re-raises change notifications for every
                // LicenseFeat property (values unchanged), so bindings that show or hide
                // per-feature text re-read them.
                case nameof(IsSmartSDRPlus):
                    IsSmartSDRPlus = fl.IsSmartSDRPlus;
                    RefreshFeatureGatedMessages();
                    break;
                case nameof(IsSmartSDRPlusEA):
                    IsSmartSDRPlusEA = fl.IsSmartSDRPlusEA;
                    RefreshFeatureGatedMessages();
                    break;
                case nameof(LicenseHighestMajorVersion):
                    LicenseHighestMajorVersion = fl.LicenseHighestMajorVersion;
                    break;
                case nameof(LicenseRegion):
                    LicenseRegion = fl.LicenseRegion;
                    break;
                case nameof(LicenseFeatAlpha):
                    LicenseFeatAlpha = fl.LicenseFeatAlpha;
                    break;
                case nameof(LicenseFeatAutotune):
                    LicenseFeatAutotune = fl.LicenseFeatAutotune;
                    break;
                case nameof(LicenseFeatDivEsc):
                    LicenseFeatDivEsc = fl.LicenseFeatDivEsc;
                    break;
                case nameof(LicenseFeatMultiflex):
                    LicenseFeatMultiflex = fl.LicenseFeatMultiflex;
                    break;
                case nameof(LicenseFeatNAVTEX):
                    LicenseFeatNAVTEX = fl.LicenseFeatNAVTEX;
                    break;
                case nameof(LicenseFeatNoiseFloor):
                    LicenseFeatNoiseFloor = fl.LicenseFeatNoiseFloor;
                    break;
                case nameof(LicenseFeatNoiseReduction):
                    LicenseFeatNoiseReduction = fl.LicenseFeatNoiseReduction;
                    break;
                case nameof(LicenseFeatSmartlink):
                    LicenseFeatSmartlink = fl.LicenseFeatSmartlink;
                    break;
                case nameof(LicenseFeatDVK):
                    LicenseFeatDVK = fl.LicenseFeatDVK;
                    break;
                case nameof(LicenseFeatWFP):
                    LicenseFeatWFP = fl.LicenseFeatWFP;
                    break;
                case nameof(LicenseFeatRapidmLogging):
                    LicenseFeatRapidmLogging = fl.LicenseFeatRapidmLogging;
                    break;
                case nameof(LicenseFeatRapidmModemOption):
                    LicenseFeatRapidmModemOption = fl.LicenseFeatRapidmModemOption;
                    break;
                case nameof(LicenseFeatPanadapterVisuals):
                    LicenseFeatPanadapterVisuals = fl.LicenseFeatPanadapterVisuals;
                    break;
                case nameof(LicenseFeatFilterPresetConf):
                    LicenseFeatFilterPresetConf = fl.LicenseFeatFilterPresetConf;
                    break;
                case nameof(LicenseFeatAutoAgcT):
                    LicenseFeatAutoAgcT = fl.LicenseFeatAutoAgcT;
                    break;
                case nameof(LicenseFeatAutoDX):
                    LicenseFeatAutoDX = fl.LicenseFeatAutoDX;
                    break;
                // The feature list itself changed, so both display lists and their Has flags are
                // rebuilt.
                case nameof(FeatureLicense.Features):
                    UpdateUnlockedFeatures();
                    break;
            }

            // Reached for every license property change, including names no case handles, so the
            // subscription text and button states always follow the latest mirrored flags and
            // dates.
            UpdateSubscriptionInfo();
        }

        /// <summary>
        /// Detaches this view model from the radio and the license so neither keeps calling into
        /// it. After this, license or radio changes no longer reach the properties or lists.
        /// </summary>
        public void Close()
        {
            if (_radio != null)
                _radio.PropertyChanged -= Radio_PropertyChanged;

            if (_featureLicense != null)
                _featureLicense.PropertyChanged -= License_PropertyChanged;
        }

        /// <summary>
        /// Only these three radio properties trigger a rebuild; they are the ones watched for
        /// s_featureHardwareRequirements.
        /// </summary>
        private void Radio_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Radio.Model):
                case nameof(Radio.DiversityIsAllowed):
                case nameof(Radio.CWDecodeAvailable):
                    UpdateUnlockedFeatures();
                    break;
            }
        }

        /// <summary>
        /// Returns the mapped names when present. Otherwise it splits on underscores, capitalizes
        /// the first character of each part and joins with spaces, leaving the rest of each part
        /// unchanged. For example, an unmapped "foo_bar" becomes "Foo Bar". An empty part from a
        /// doubled underscore stays empty, so "a__b" becomes "A  B" with two spaces.
        /// </summary>
        private static IReadOnlyList<string> FeatureDisplayNames(string featureName)
        {
            // Check if the feature has mapped display names, otherwise
            // default to a generic formatting of the feature name for display
            if (s_featureDisplayNames.TryGetValue(featureName, out var displayNames))
                return displayNames;

            return new[] { string.Join(" ", featureName.Split('_').Select(word => word.Length > 0 ? char.ToUpper(word[0]) + word[1..] : word)) };
        }

        private bool IsSupportedByRadioHardware(string featureName)
        {
            var radio = _radio;
            if (radio is null)
            {
                // We default to always showing them, meaning that in the
                // rare case that a user does not have a radio connected but has one of these
                // features unlocked we would display this even if their radio did not
                // actually support it (very unlikely scenario, but possible)
                return true;
            }

            // If the radio has a requirement then verify that it has that requirement otherwise
            // everyone should see this feature listed if it is unlocked since there is no radio
            // hardware requirement for it
            if (!s_featureHardwareRequirements.TryGetValue(featureName, out var predicate))
                return true;

            // Evaluated against the radio snapshot taken above, so the check uses one radio
            // reference throughout.
            return predicate(radio);
        }

        /// <summary>
        /// Set by UpdateUnlockedFeatures from the rebuilt permanent list; notifies only when the
        /// value actually flips.
        /// </summary>
        public bool HasUnlockedFeatures
        {
            get => _hasUnlockedFeatures;
            set
            {
                if (_hasUnlockedFeatures == value)
                    return;
                _hasUnlockedFeatures = value;

                RaisePropertyChanged(nameof(HasUnlockedFeatures));
            }
        }

        /// <summary>
        /// Same as HasUnlockedFeatures but for the non-permanent list.
        /// </summary>
        public bool HasIncludedFeatures
        {
            get => _hasIncludedFeatures;
            set
            {
                if (_hasIncludedFeatures == value)
                    return;
                _hasIncludedFeatures = value;

                RaisePropertyChanged(nameof(HasIncludedFeatures));
            }
        }

        /// <summary>
        /// Computed on each read, for example version 3 gives "Included in SmartSDR v3". The
        /// LicenseHighestMajorVersion setter raises this name too so the header refreshes.
        /// </summary>
        public string IncludedFeaturesGroupHeader => $"Included in SmartSDR v{LicenseHighestMajorVersion}";

        /// <summary>
        /// Does nothing until a license is set. Works from a local snapshot of _featureLicense,
        /// filters its features once, then splits them by IsPermanent into two name lists.
        /// </summary>
        private void UpdateUnlockedFeatures()
        {
            var license = _featureLicense;
            if (license == null) return;

            lock (_updateFeaturesLock)
            {
                // Only want enabled non-alpha features for this version of SmartSDR
                var validFeatures = license.Features.Where(f => IsSupportedByRadioHardware(f.FeatureName) && f.FeatureEnabled && !f.IsAlphaProgram).ToList();

                // SelectMany lets one feature add several names, and OrderBy sorts the combined
                // names with the default string comparer. For example, permanent smartlink and
                // panadapter_visuals give "Band Plan/Band Edge Markers", "Display TX Filter on
                // Panadapter", "SmartLink".
                var updatedForeverFeatures = validFeatures.Where(f => f.IsPermanent).SelectMany(f => FeatureDisplayNames(f.FeatureName)).OrderBy(name => name).ToList();

                var updatedIncludedFeatures = validFeatures.Where(f => !f.IsPermanent).SelectMany(f => FeatureDisplayNames(f.FeatureName)).OrderBy(name => name).ToList();

                // Compares the new list with the current contents in order. When they match, the
                // collection is left untouched, so bound views see no Clear/Add churn on events
                // that do not change the result.
                if (!updatedForeverFeatures.SequenceEqual(UnlockedForeverFeatures.SafeGetList()))
                {
                    UnlockedForeverFeatures.Clear();
                    foreach (var name in updatedForeverFeatures)
                        UnlockedForeverFeatures.Add(name);
                }

                // The same compare-then-replace step for the included list.
                if (!updatedIncludedFeatures.SequenceEqual(IncludedFeatures.SafeGetList()))
                {
                    IncludedFeatures.Clear();
                    foreach (var name in updatedIncludedFeatures)
                        IncludedFeatures.Add(name);
                }

                // Set after both collections are updated, so anything reacting to these flags sees
                // the lists already filled.
                HasUnlockedFeatures = updatedForeverFeatures.Count > 0;
                HasIncludedFeatures = updatedIncludedFeatures.Count > 0;
            }
        }

        public string RadioID
        {
            get => _radioID;
            set
            {
                if (_radioID == value) return;
                _radioID = value;
                RaisePropertyChanged("RadioID");
            }
        }

        public DateTime LicenseIssueDate
        {
            get => _licenseIssueDate;
            set
            {
                if (value == _licenseIssueDate) return;
                _licenseIssueDate = value;
                RaisePropertyChanged("LicenseIssueDate");
            }
        }

        public DateTime LicenseLastRefreshDate
        {
            get => _licenseLastRefreshDate;
            set
            {
                if (_licenseLastRefreshDate == value) return;
                _licenseLastRefreshDate = value;
                RaisePropertyChanged("LicenseLastRefreshDate");
            }
        }

        /// <summary>
        /// Besides its own notification, this also raises IncludedFeaturesGroupHeader, because that
        /// text is built from this value.
        /// </summary>
        public int LicenseHighestMajorVersion
        {
            get => _licenseHighestMajorVersion;
            set
            {
                if (_licenseHighestMajorVersion == value) return;
                _licenseHighestMajorVersion = value;
                RaisePropertyChanged("LicenseHighestMajorVersion");
                RaisePropertyChanged(nameof(IncludedFeaturesGroupHeader));
            }
        }

        public string LicenseRegion
        {
            get => _licenseRegion;
            set
            {
                if (_licenseRegion == value) return;
                _licenseRegion = value;
                RaisePropertyChanged("LicenseRegion");
            }
        }

        /// <summary>
        /// Each LicenseFeat property holds the Feature taken from the license and notifies only
        /// when the stored value changes. RefreshFeatureGatedMessages can re-raise all of them
        /// without any change.
        /// </summary>
        public Feature LicenseFeatAlpha
        {
            get => _licenseFeatAlpha;
            set
            {
                if (_licenseFeatAlpha == value) return;
                _licenseFeatAlpha = value;
                RaisePropertyChanged("LicenseFeatAlpha");
            }
        }

        public Feature LicenseFeatSmartlink
        {
            get => _licenseFeatSmartlink;
            set
            {
                if (_licenseFeatSmartlink == value) return;
                _licenseFeatSmartlink = value;
                RaisePropertyChanged("LicenseFeatSmartlink");
            }
        }

        public Feature LicenseFeatMultiflex
        {
            get => _licenseFeatMultiflex;
            set
            {
                if (_licenseFeatMultiflex == value) return;
                _licenseFeatMultiflex = value;
                RaisePropertyChanged("LicenseFeatMultiflex");
            }
        }

        public Feature LicenseFeatNAVTEX
        {
            get => _licenseFeatNAVTEX;
            set
            {
                if (_licenseFeatNAVTEX == value) return;
                _licenseFeatNAVTEX = value;
                RaisePropertyChanged("LicenseFeatNAVTEX");
            }
        }

        public Feature LicenseFeatWFP
        {
            get => _licenseFeatWfp;
            set
            {
                if (_licenseFeatWfp == value) return;
                _licenseFeatWfp = value;
                RaisePropertyChanged("LicenseFeatWFP");
            }
        }

        public Feature LicenseFeatNoiseFloor
        {
            get => _licenseFeatNoiseFloor;
            set
            {
                if (_licenseFeatNoiseFloor == value) return;
                _licenseFeatNoiseFloor = value;
                RaisePropertyChanged("LicenseFeatNoiseFloor");
            }
        }

        public Feature LicenseFeatNoiseReduction
        {
            get => _licenseFeatNoiseReduction;
            set
            {
                if (_licenseFeatNoiseReduction == value) return;
                _licenseFeatNoiseReduction = value;
                RaisePropertyChanged("LicenseFeatNoiseReduction");
            }
        }

        public Feature LicenseFeatDVK
        {
            get => _licenseFeatDVK;
            set
            {
                if (_licenseFeatDVK == value) return;
                _licenseFeatDVK = value;
                RaisePropertyChanged("LicenseFeatDVK");
            }
        }

        public Feature LicenseFeatAutotune
        {
            get => _licenseFeatAutotune;
            set
            {
                if (_licenseFeatAutotune == value) return;
                _licenseFeatAutotune = value;
                RaisePropertyChanged("LicenseFeatAutotune");
            }
        }

        public Feature LicenseFeatDivEsc
        {
            get => _licenseFeatDivEsc;
            set
            {
                if (_licenseFeatDivEsc == value) return;
                _licenseFeatDivEsc = value;
                RaisePropertyChanged("LicenseFeatDivEsc");
            }
        }

        public Feature LicenseFeatRapidmLogging
        {
            get => _licenseFeatRapidmLogging;
            set
            {
                if (_licenseFeatRapidmLogging == value) return;
                _licenseFeatRapidmLogging = value;
                RaisePropertyChanged("LicenseFeatRapidmLogging");
            }
        }

        public Feature LicenseFeatRapidmModemOption
        {
            get => _licenseFeatRapidmModemOption;
            set
            {
                if (_licenseFeatRapidmModemOption == value) return;
                _licenseFeatRapidmModemOption = value;
                RaisePropertyChanged("LicenseFeatRapidmModemOption");
            }
        }

        public Feature LicenseFeatPanadapterVisuals
        {
            get => _licenseFeatPanadapterVisuals;
            set
            {
                if (_licenseFeatPanadapterVisuals == value) return;
                _licenseFeatPanadapterVisuals = value;
                RaisePropertyChanged("LicenseFeatPanadapterVisuals");
            }
        }

        public Feature LicenseFeatFilterPresetConf
        {
            get => _licenseFeatFilterPresetConf;
            set
            {
                if (_licenseFeatFilterPresetConf == value) return;
                _licenseFeatFilterPresetConf = value;
                RaisePropertyChanged("LicenseFeatFilterPresetConf");
            }
        }

        public Feature LicenseFeatAutoAgcT
        {
            get => _licenseFeatAutoAgcT;
            set
            {
                if (_licenseFeatAutoAgcT == value) return;
                _licenseFeatAutoAgcT = value;
                RaisePropertyChanged("LicenseFeatAutoAgcT");
            }
        }

        public Feature LicenseFeatAutoDX
        {
            get => _licenseFeatAutoDX;
            set
            {
                if (_licenseFeatAutoDX == value) return;
                _licenseFeatAutoDX = value;
                RaisePropertyChanged("LicenseFeatAutoDX");
            }
        }

        public DateTime SsdrPlusExpiration
        {
            get => _ssdrPlusExpiration;
            set
            {
                if (_ssdrPlusExpiration == value) return;
                _ssdrPlusExpiration = value;
                RaisePropertyChanged("SsdrPlusExpiration");
            }
        }

        public DateTime SsdrEarlyAccessExpiration
        {
            get => _ssdrEarlyAccessExpiration;
            set
            {
                if (_ssdrEarlyAccessExpiration == value) return;
                _ssdrEarlyAccessExpiration = value;
                RaisePropertyChanged("SsdrEarlyAccessExpiration");
            }
        }

        /// <summary>
        /// Holds either a formatted expiration date or "None", written only by
        /// UpdateSubscriptionInfo.
        /// </summary>
        public string LicenseSubscriptionEndDateString
        {
            get => _licenseSubscriptionEndDateString;
            set
            {
                if (_licenseSubscriptionEndDateString == value) return;
                _licenseSubscriptionEndDateString = value;
                RaisePropertyChanged("LicenseSubscriptionEndDateString");
            }
        }

        public bool IsSmartSDRPlus
        {
            get => _isSmartSDRPlus;
            set
            {
                if (value == _isSmartSDRPlus) return;
                _isSmartSDRPlus = value;
                RaisePropertyChanged("IsSmartSDRPlus");
            }
        }

        public bool IsSmartSDRPlusEA
        {
            get => _isSmartSDRPlusEA;
            set
            {
                if (value == _isSmartSDRPlusEA) return;
                _isSmartSDRPlusEA = value;
                RaisePropertyChanged("IsSmartSDRPlusEA");
            }
        }

        /// <summary>
        /// Null or empty values are dropped, so the last non-empty subscription name remains.
        /// </summary>
        public string LicenseSubscriptionName
        {
            get => _licenseSubscriptionName;
            set
            {
                if (String.IsNullOrEmpty(value) || _licenseSubscriptionName == value) return;
                _licenseSubscriptionName = value;
                RaisePropertyChanged("LicenseSubscriptionName");
            }
        }

        public bool CanBuySsdrPlus
        {
            get => _canBuySsdrPlus;
            set
            {
                if (_canBuySsdrPlus == value) return;
                _canBuySsdrPlus = value;
                RaisePropertyChanged("CanBuySsdrPlus");
            }
        }

        public bool CanBuySsdrPlusEa
        {
            get => _canBuySsdrPlusEa;
            set
            {
                if (_canBuySsdrPlusEa == value) return;
                _canBuySsdrPlusEa = value;
                RaisePropertyChanged("CanBuySsdrPlusEa");
            }
        }

        public string BtnPlusContent
        {
            get => _btnPlusContent;
            set
            {
                if (_btnPlusContent == value) return;
                _btnPlusContent = value;
                RaisePropertyChanged("BtnPlusContent");
            }
        }

        public string BtnEaContent
        {
            get => _btnEaContent;
            set
            {
                if (_btnEaContent == value) return;
                _btnEaContent = value;
                RaisePropertyChanged("BtnEaContent");
            }
        }

        /// <summary>
        /// Early Access is checked before SmartSDR+, so a license with both flags is shown as Early
        /// Access. The 30-day window uses local time. An expiration already in the past gives
        /// negative days, which also falls under 30 and enables the renewal state.
        /// </summary>
        private void UpdateSubscriptionInfo()
        {
            // Both purchase buttons start disabled with their default texts, and the name is fixed
            // to the Early Access subscription.
            if (IsSmartSDRPlusEA)
            {
                CanBuySsdrPlus = false;
                CanBuySsdrPlusEa = false;
                BtnPlusContent = "Get SmartSDR+";
                BtnEaContent = "Get Early Access";
                LicenseSubscriptionName = "SmartSDR+ Early Access";

                // Enable SmartSDR+ Renewal button if EA has less than 30 days before expiry
                if ((_ssdrEarlyAccessExpiration - DateTime.Now).TotalDays < 30)
                {
                    CanBuySsdrPlus = true;
                    CanBuySsdrPlusEa = true;
                    BtnEaContent = "Renew Early Access";
                    BtnPlusContent = "Get SmartSDR+";
                }

                // Invariant or neutral cultures have no specific short-date pattern, so they get
                // the fixed yyyy-MM-dd form. Any specific culture uses its own short date.
                LicenseSubscriptionEndDateString = CultureInfo.CurrentCulture == CultureInfo.InvariantCulture || CultureInfo.CurrentCulture.IsNeutralCulture
                    ? _ssdrEarlyAccessExpiration.ToString("yyyy-MM-dd")
                    : _ssdrEarlyAccessExpiration.ToShortDateString();
            }
            else if (IsSmartSDRPlus)
            {
                // With SmartSDR+ only, the Early Access purchase stays available and the SmartSDR+
                // button is disabled until the renewal window.
                CanBuySsdrPlus = false;
                CanBuySsdrPlusEa = true;
                LicenseSubscriptionName = "SmartSDR+";

                // Enable SmartSDR+ Renewal button if SSDR+ has less than 30 days before expiry
                if ((_ssdrPlusExpiration - DateTime.Now).TotalDays < 30)
                {
                    CanBuySsdrPlus = true;
                    BtnEaContent = "Get Early Access";
                    BtnPlusContent = "Renew SmartSDR+";
                }

                // Same culture rule as the Early Access branch, applied to the SmartSDR+
                // expiration.
                LicenseSubscriptionEndDateString = CultureInfo.CurrentCulture == CultureInfo.InvariantCulture || CultureInfo.CurrentCulture.IsNeutralCulture
                    ? _ssdrPlusExpiration.ToString("yyyy-MM-dd")
                    : _ssdrPlusExpiration.ToShortDateString();
            }
            else
            {
                // No subscription: both purchases are offered, the end date reads "None", and the
                // button texts are left as they are.
                CanBuySsdrPlus = true;
                CanBuySsdrPlusEa = true;
                LicenseSubscriptionName = "SmartSDR Basic";
                LicenseSubscriptionEndDateString = "None";
            }
        }

        /// <summary>
        /// Raises change notifications for each of the 16 LicenseFeat properties without changing
        /// any value. It is called when a subscription flag changes so bindings re-evaluate what
        /// they show for each feature.
        /// </summary>
        private void RefreshFeatureGatedMessages()
        {
            RaisePropertyChanged("LicenseFeatAlpha");
            RaisePropertyChanged("LicenseFeatAutotune");
            RaisePropertyChanged("LicenseFeatDivEsc");
            RaisePropertyChanged("LicenseFeatMultiflex");
            RaisePropertyChanged("LicenseFeatNAVTEX");
            RaisePropertyChanged("LicenseFeatNoiseFloor");
            RaisePropertyChanged("LicenseFeatNoiseReduction");
            RaisePropertyChanged("LicenseFeatSmartlink");
            RaisePropertyChanged("LicenseFeatDVK");
            RaisePropertyChanged("LicenseFeatWFP");
            RaisePropertyChanged("LicenseFeatRapidmLogging");
            RaisePropertyChanged("LicenseFeatRapidmModemOption");
            RaisePropertyChanged("LicenseFeatPanadapterVisuals");
            RaisePropertyChanged("LicenseFeatFilterPresetConf");
            RaisePropertyChanged("LicenseFeatAutoAgcT");
            RaisePropertyChanged("LicenseFeatAutoDX");
        }

        public ICommand LicenseRefreshCommand
        {
            // Created on first read and reused afterwards. Assigning the property replaces it, and
            // a null assignment makes the next read create a fresh one.
            get => _licenseRefreshCommand ??= new RelayCommand<Object>(param => RefreshLicense());
            set => _licenseRefreshCommand = value;
        }

        /// <summary>
        /// Sets the busy flag, then asks the radio to refresh its license state. A one-shot
        /// completion handler keeps the flag set for a further 3 seconds by sleeping on whichever
        /// thread raises the event, then clears the flag and unsubscribes itself.
        /// </summary>
        private void RefreshLicense()
        {
            IsRefreshingLicense = true;
            // Declared as null before the lambda is assigned so the lambda can refer to its own
            // delegate when it unsubscribes.
            EventHandler refreshLicenseStateCompletedHandler = null;
            refreshLicenseStateCompletedHandler = (s, e) =>
            {
                Thread.Sleep(3000);
                IsRefreshingLicense = false;
                _radio.RefreshLicenseStateCompleted -= refreshLicenseStateCompletedHandler;
            };

            // Subscribed before the request is sent, so a completion raised during
            // RefreshLicenseState is not missed.
            _radio.RefreshLicenseStateCompleted += refreshLicenseStateCompletedHandler;
            _radio.RefreshLicenseState();
        }

        /// <summary>
        /// True from the start of RefreshLicense until the completion handler finishes its delay.
        /// </summary>
        public bool IsRefreshingLicense
        {
            get => _isRefreshingLicense;
            set
            {
                if (_isRefreshingLicense == value) return;
                _isRefreshingLicense = value;
                RaisePropertyChanged("IsRefreshingLicense");
            }
        }

        public ICommand UploadLicenseFileCommand
        {
            get
            {
                // Created on first read and reused afterwards, the same pattern as
                // LicenseRefreshCommand.
                _uploadLicenseFileCommand ??= new RelayCommand<Object>(param => UploadLicenseFile());
                return _uploadLicenseFileCommand;
            }
            set => _uploadLicenseFileCommand = value;
        }

        /// <summary>
        /// A null or empty path from the dialog means nothing was chosen and the method returns
        /// quietly. Any error while reading or cleaning the file is shown in an error box and
        /// nothing is sent.
        /// </summary>
        private void UploadLicenseFile()
        {
            var filepath = FileOperations.GetFilePathFromDialog();
            if (String.IsNullOrEmpty(filepath)) return;
            string licKey = null;
            try
            {
                licKey = File.ReadAllText(filepath);
                // Removes the header and footer marker lines and every line break, leaving the key
                // body as one continuous string. Only its length is logged.
                licKey = licKey.Replace("----- BEGIN LICENSE KEY -----", null);
                licKey = licKey.Replace("----- END LICENSE KEY -----", null);
                licKey = licKey.Replace("\n", null);
                licKey = licKey.Replace("\r", null);
                Trace.WriteLine("Loaded license, base64 text length = " + licKey.Length);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load license file, error = '" + ex.Message + "'", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The cleaned text is appended to "license set=" and sent through the license. The
            // success box then appears once this call returns, without checking any result from
            // it.
            _featureLicense.SendFeatureLicenseCommand("license set=" + licKey);
            MessageBox.Show("License file uploaded.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
