/*
 * Holds the program's user-scoped settings on top of ApplicationSettingsBase. Each property reads
 * and writes the base indexer under a key equal to its own name, so renaming one without its key
 * text breaks the lookup. When no saved value exists, the DefaultSettingValue text is converted to
 * the property's type. Every caller shares the one Default instance, and values are written out
 * only when Save is called, which the main window does right after each change it makes.
 */
using System.Configuration;

namespace SmartSDR.Properties
{
    /// <summary>
    /// User settings of SmartSDR
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized marks the instance so access through it is synchronized across threads. The
        /// static initializer runs once, so there is only ever this one shared object.
        /// </summary>
        private static Settings _defaultInstance = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Every window reads and writes this one instance, so a value set in one place is visible
        /// everywhere at once, even before Save runs.
        /// </summary>
        public static Settings Default
        {
            get { return _defaultInstance; }
        }

        /// <summary>
        /// The indexer returns object. The cast matches because ApplicationSettingsBase takes each
        /// setting's type from the property's declared type.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ALE2GConfigPath { get { return (string)this["ALE2GConfigPath"]; } set { this["ALE2GConfigPath"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ALEMessengerWindowPlacement { get { return (string)this["ALEMessengerWindowPlacement"]; } set { this["ALEMessengerWindowPlacement"] = value; } }

        /// <summary>
        /// The default text "True" is converted to a bool because the property is typed bool, so
        /// this reads true until another value is stored.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AutoConnect { get { return (bool)this["AutoConnect"]; } set { this["AutoConnect"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AutoConnectSmartLink { get { return (bool)this["AutoConnectSmartLink"]; } set { this["AutoConnectSmartLink"] = value; } }

        /// <summary>
        /// The default text "13" is converted to the int 13 because the property is typed int.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("13")]
        public int AutoDXDecodeFontSize { get { return (int)this["AutoDXDecodeFontSize"]; } set { this["AutoDXDecodeFontSize"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string AutoDXPopoutWindowPlacement { get { return (string)this["AutoDXPopoutWindowPlacement"]; } set { this["AutoDXPopoutWindowPlacement"] = value; } }

        /// <summary>
        /// MainWindow_Loaded opens the tutorial window on every start while this is true.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AutoShowTutorial { get { return (bool)this["AutoShowTutorial"]; } set { this["AutoShowTutorial"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool BandPlanEnabled { get { return (bool)this["BandPlanEnabled"]; } set { this["BandPlanEnabled"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BandPlanRegion { get { return (string)this["BandPlanRegion"]; } set { this["BandPlanRegion"] = value; } }

        /// <summary>
        /// The three button functions are kept as free text, not an enum, so nothing in this class
        /// checks which names are stored.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("RIT")]
        public string ButtonLeftFunction { get { return (string)this["ButtonLeftFunction"]; } set { this["ButtonLeftFunction"] = value; } }

        [UserScopedSetting, DefaultSettingValue("AGCT")]
        public string ButtonMiddleFunction { get { return (string)this["ButtonMiddleFunction"]; } set { this["ButtonMiddleFunction"] = value; } }

        [UserScopedSetting, DefaultSettingValue("XIT")]
        public string ButtonRightFunction { get { return (string)this["ButtonRightFunction"]; } set { this["ButtonRightFunction"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string CWXPopoutWindowPlacement { get { return (string)this["CWXPopoutWindowPlacement"]; } set { this["CWXPopoutWindowPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string DSPPanelPopoutWindowPlacement { get { return (string)this["DSPPanelPopoutWindowPlacement"]; } set { this["DSPPanelPopoutWindowPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string DVKPopoutWindowPlacement { get { return (string)this["DVKPopoutWindowPlacement"]; } set { this["DVKPopoutWindowPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string DVKWindowPlacement { get { return (string)this["DVKWindowPlacement"]; } set { this["DVKWindowPlacement"] = value; } }

        /// <summary>
        /// This is a plain string, and its lowercase default is stored exactly as written.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("rx")]
        public string EQ_select { get { return (string)this["EQ_select"]; } set { this["EQ_select"] = value; } }

        /// <summary>
        /// The three favourite modes are separate numbered properties, 0 to 2, rather than a list.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("USB")]
        public string FavoriteMode0 { get { return (string)this["FavoriteMode0"]; } set { this["FavoriteMode0"] = value; } }

        [UserScopedSetting, DefaultSettingValue("CW")]
        public string FavoriteMode1 { get { return (string)this["FavoriteMode1"]; } set { this["FavoriteMode1"] = value; } }

        [UserScopedSetting, DefaultSettingValue("DIGU")]
        public string FavoriteMode2 { get { return (string)this["FavoriteMode2"]; } set { this["FavoriteMode2"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool FrontSpeakerMute { get { return (bool)this["FrontSpeakerMute"]; } set { this["FrontSpeakerMute"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string FlexControlPlacement { get { return (string)this["FlexControlPlacement"]; } set { this["FlexControlPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ImportExportConfigPath { get { return (string)this["ImportExportConfigPath"]; } set { this["ImportExportConfigPath"] = value; } }

        /// <summary>
        /// MainWindow_Loaded pops AutoDX out at start when this is true. Closing the AutoDX window
        /// sets it back to false and saves at once.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsAutoDXPoppedOut { get { return (bool)this["IsAutoDXPoppedOut"]; } set { this["IsAutoDXPoppedOut"] = value; } }

        /// <summary>
        /// chkCWX_Click writes and saves this on every click. At start it sets the checkbox before
        /// that handler is replayed.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsCWXOpen { get { return (bool)this["IsCWXOpen"]; } set { this["IsCWXOpen"] = value; } }

        /// <summary>
        /// chkCWX_Click reads this to choose between the inline border and the pop-out window.
        /// MainWindow itself never writes it.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsCWXPoppedOut { get { return (bool)this["IsCWXPoppedOut"]; } set { this["IsCWXPoppedOut"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IsClickGuideEnabled { get { return (bool)this["IsClickGuideEnabled"]; } set { this["IsClickGuideEnabled"] = value; } }

        /// <summary>
        /// ShowDSPControlsWindow sets this to true and saves. MainWindow_Loaded reopens the DSP
        /// window when it is true.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsDSPPanelOpen { get { return (bool)this["IsDSPPanelOpen"]; } set { this["IsDSPPanelOpen"] = value; } }

        /// <summary>
        /// These are the DVK counterparts of IsCWXOpen and IsCWXPoppedOut, read and written by
        /// chkDVK_Click in the same way.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsDVKOpen { get { return (bool)this["IsDVKOpen"]; } set { this["IsDVKOpen"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsDVKPoppedOut { get { return (bool)this["IsDVKPoppedOut"]; } set { this["IsDVKPoppedOut"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsDbmVisible { get { return (bool)this["IsDbmVisible"]; } set { this["IsDbmVisible"] = value; } }

        /// <summary>
        /// There is one flag per panadapter slot, numbered 0 to 7. Because there is no array, a
        /// slot maps to its property by the digit in the name, and a ninth slot would need new
        /// properties.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsPan0PopOut { get { return (bool)this["IsPan0PopOut"]; } set { this["IsPan0PopOut"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsPan1PopOut { get { return (bool)this["IsPan1PopOut"]; } set { this["IsPan1PopOut"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsPan2PopOut { get { return (bool)this["IsPan2PopOut"]; } set { this["IsPan2PopOut"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsPan3PopOut { get { return (bool)this["IsPan3PopOut"]; } set { this["IsPan3PopOut"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsPan4PopOut { get { return (bool)this["IsPan4PopOut"]; } set { this["IsPan4PopOut"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsPan5PopOut { get { return (bool)this["IsPan5PopOut"]; } set { this["IsPan5PopOut"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsPan6PopOut { get { return (bool)this["IsPan6PopOut"]; } set { this["IsPan6PopOut"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsPan7PopOut { get { return (bool)this["IsPan7PopOut"]; } set { this["IsPan7PopOut"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IsSpotsEnabled { get { return (bool)this["IsSpotsEnabled"]; } set { this["IsSpotsEnabled"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsSpotsOverrideBackgroundColorsEnabled { get { return (bool)this["IsSpotsOverrideBackgroundColorsEnabled"]; } set { this["IsSpotsOverrideBackgroundColorsEnabled"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsSpotsOverrideColorsEnabled { get { return (bool)this["IsSpotsOverrideColorsEnabled"]; } set { this["IsSpotsOverrideColorsEnabled"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsSpotsOverrideToAutoBackgroundColorEnabled { get { return (bool)this["IsSpotsOverrideToAutoBackgroundColorEnabled"]; } set { this["IsSpotsOverrideToAutoBackgroundColorEnabled"] = value; } }

        /// <summary>
        /// chkShowTXWindow_Click writes and saves this. It is replayed at start so the TX window
        /// reopens as it was left.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsTXPanelOpen { get { return (bool)this["IsTXPanelOpen"]; } set { this["IsTXPanelOpen"] = value; } }

        [UserScopedSetting, DefaultSettingValue("Knob")]
        public string LastButtonPressed { get { return (string)this["LastButtonPressed"]; } set { this["LastButtonPressed"] = value; } }

        /// <summary>
        /// This serial and the SmartLink flag below are two separate settings. Nothing in this
        /// class keeps them in step.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string LastConnectedRadioSerial { get { return (string)this["LastConnectedRadioSerial"]; } set { this["LastConnectedRadioSerial"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool LastConnectedRadioWasSmartLink { get { return (bool)this["LastConnectedRadioWasSmartLink"]; } set { this["LastConnectedRadioWasSmartLink"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LoggingWindowPlacement { get { return (string)this["LoggingWindowPlacement"]; } set { this["LoggingWindowPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string MemoryColumnOrder { get { return (string)this["MemoryColumnOrder"]; } set { this["MemoryColumnOrder"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string MemoryColumnWidths { get { return (string)this["MemoryColumnWidths"]; } set { this["MemoryColumnWidths"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string MemoryFormColumnSortDirection { get { return (string)this["MemoryFormColumnSortDirection"]; } set { this["MemoryFormColumnSortDirection"] = value; } }

        /// <summary>
        /// The default text "-1" is converted to the int -1, so a negative index is a stored value
        /// like any other.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("-1")]
        public int MemoryFormColumnSortDisplayIndex { get { return (int)this["MemoryFormColumnSortDisplayIndex"]; } set { this["MemoryFormColumnSortDisplayIndex"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string MemoryPlacement { get { return (string)this["MemoryPlacement"]; } set { this["MemoryPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ModemManagerWindowPlacement { get { return (string)this["ModemManagerWindowPlacement"]; } set { this["ModemManagerWindowPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string MultiFlexWindowPlacement { get { return (string)this["MultiFlexWindowPlacement"]; } set { this["MultiFlexWindowPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string NAVTEXWindowPlacement { get { return (string)this["NAVTEXWindowPlacement"]; } set { this["NAVTEXWindowPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string NetworkWindowPlacement { get { return (string)this["NetworkWindowPlacement"]; } set { this["NetworkWindowPlacement"] = value; } }

        /// <summary>
        /// The pop-out placements follow the same numbered 0 to 7 pattern as the IsPanNPopOut
        /// flags, one string per slot.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string Pan0PopoutWindowPlacement { get { return (string)this["Pan0PopoutWindowPlacement"]; } set { this["Pan0PopoutWindowPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Pan1PopoutWindowPlacement { get { return (string)this["Pan1PopoutWindowPlacement"]; } set { this["Pan1PopoutWindowPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Pan2PopoutWindowPlacement { get { return (string)this["Pan2PopoutWindowPlacement"]; } set { this["Pan2PopoutWindowPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Pan3PopoutWindowPlacement { get { return (string)this["Pan3PopoutWindowPlacement"]; } set { this["Pan3PopoutWindowPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Pan4PopoutWindowPlacement { get { return (string)this["Pan4PopoutWindowPlacement"]; } set { this["Pan4PopoutWindowPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Pan5PopoutWindowPlacement { get { return (string)this["Pan5PopoutWindowPlacement"]; } set { this["Pan5PopoutWindowPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Pan6PopoutWindowPlacement { get { return (string)this["Pan6PopoutWindowPlacement"]; } set { this["Pan6PopoutWindowPlacement"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Pan7PopoutWindowPlacement { get { return (string)this["Pan7PopoutWindowPlacement"]; } set { this["Pan7PopoutWindowPlacement"] = value; } }

        /// <summary>
        /// This is kept as an int with a default of 50.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("50")]
        public int PanFill { get { return (int)this["PanFill"]; } set { this["PanFill"] = value; } }

        /// <summary>
        /// The colour is stored as text in the hex form of its default, not as a Color value.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("#FF1E90FF")]
        public string PanFillColorHex { get { return (string)this["PanFillColorHex"]; } set { this["PanFillColorHex"] = value; } }

        /// <summary>
        /// The panadapter sizes are eight numbered string settings, slots 0 to 7, each typed
        /// string.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string PanSize0 { get { return (string)this["PanSize0"]; } set { this["PanSize0"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PanSize1 { get { return (string)this["PanSize1"]; } set { this["PanSize1"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PanSize2 { get { return (string)this["PanSize2"]; } set { this["PanSize2"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PanSize3 { get { return (string)this["PanSize3"]; } set { this["PanSize3"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PanSize4 { get { return (string)this["PanSize4"]; } set { this["PanSize4"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PanSize5 { get { return (string)this["PanSize5"]; } set { this["PanSize5"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PanSize6 { get { return (string)this["PanSize6"]; } set { this["PanSize6"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PanSize7 { get { return (string)this["PanSize7"]; } set { this["PanSize7"] = value; } }

        /// <summary>
        /// This is free text, and its default contains a space, so any comparison against it must
        /// use the exact string.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Tune Slice")]
        public string PrimaryKnobFunction { get { return (string)this["PrimaryKnobFunction"]; } set { this["PrimaryKnobFunction"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string RadioChooserWindowPlacement { get { return (string)this["RadioChooserWindowPlacement"]; } set { this["RadioChooserWindowPlacement"] = value; } }

        /// <summary>
        /// This is a plain string setting, read and written through the same indexer and saved with
        /// the rest.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string RefreshToken { get { return (string)this["RefreshToken"]; } set { this["RefreshToken"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool SnapTune { get { return (bool)this["SnapTune"]; } set { this["SnapTune"] = value; } }

        /// <summary>
        /// This is kept as an int with a default of 16.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("16")]
        public int SpotFontSize { get { return (int)this["SpotFontSize"]; } set { this["SpotFontSize"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SpotsBackgroundColorDefault { get { return (string)this["SpotsBackgroundColorDefault"]; } set { this["SpotsBackgroundColorDefault"] = value; } }

        /// <summary>
        /// This is kept as an int with a default of 50.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("50")]
        public int SpotsBackgroundOpacity { get { return (int)this["SpotsBackgroundOpacity"]; } set { this["SpotsBackgroundOpacity"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SpotsColorDefault { get { return (string)this["SpotsColorDefault"]; } set { this["SpotsColorDefault"] = value; } }

        /// <summary>
        /// This is kept as an int with a default of 5.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("5")]
        public int SpotsMaxLevel { get { return (int)this["SpotsMaxLevel"]; } set { this["SpotsMaxLevel"] = value; } }

        /// <summary>
        /// This is typed double, so the default text "50" becomes 50.0.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("50")]
        public double SpotsStartingHeightPercentage { get { return (double)this["SpotsStartingHeightPercentage"]; } set { this["SpotsStartingHeightPercentage"] = value; } }

        /// <summary>
        /// This window placement is stored as a plain string, like the other placement settings.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string SpotsWindowPlacement { get { return (string)this["SpotsWindowPlacement"]; } set { this["SpotsWindowPlacement"] = value; } }

        /// <summary>
        /// The TX panel pop-out's placement is kept in the same way as the other pop-out
        /// placements.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string TXPanelPopoutWindowPlacement { get { return (string)this["TXPanelPopoutWindowPlacement"]; } set { this["TXPanelPopoutWindowPlacement"] = value; } }

        /// <summary>
        /// This is the last of the window placement strings, stored like the rest.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string WaveformWindowPlacement { get { return (string)this["WaveformWindowPlacement"]; } set { this["WaveformWindowPlacement"] = value; } }
    }
}
