// Stand-in for FlexLib's FeatureLicense: the stand-in radio licenses no feature. Every feature reports FeatureEnabled
// false, and nothing changes that: a license key sent to it is kept but unlocks nothing.
using System;
using System.Collections.Generic;

namespace Flex.Smoothlake.FlexLib
{
    public class Feature : ObservableModel
    {
        internal Feature(string name) => FeatureName = name;

        public string FeatureName { get; }
        /// <summary>
        /// IsPermanent and IsAlphaProgram are fixed as well, while FlexLib reads all three from the
        /// license status the radio reports.
        /// </summary>
        public bool FeatureEnabled => false;
        public bool IsPermanent => false;
        public bool IsAlphaProgram => false;
    }

    public class FeatureLicense : ObservableModel
    {
        private readonly Radio _radio;

        internal FeatureLicense(Radio radio)
        {
            _radio = radio;
            Features = new List<Feature> { LicenseFeatAlpha, LicenseFeatAutoAgcT, LicenseFeatAutotune, LicenseFeatAutoDX, LicenseFeatDVK, LicenseFeatDivEsc,
                LicenseFeatFilterPresetConf, LicenseFeatMultiflex, LicenseFeatNAVTEX, LicenseFeatNoiseFloor, LicenseFeatNoiseReduction, LicenseFeatPanadapterVisuals,
                LicenseFeatRapidmLogging, LicenseFeatRapidmModemOption, LicenseFeatSmartlink, LicenseFeatWFP };
        }

        public List<Feature> Features { get; }
        public Feature LicenseFeatAlpha { get; } = new Feature("alpha");
        public Feature LicenseFeatAutoAgcT { get; } = new Feature("auto_agc_t");
        public Feature LicenseFeatAutotune { get; } = new Feature("auto_tune");
        public Feature LicenseFeatAutoDX { get; } = new Feature("autodx");
        public Feature LicenseFeatDVK { get; } = new Feature("digital_voice_keyer");
        public Feature LicenseFeatDivEsc { get; } = new Feature("div_esc");
        public Feature LicenseFeatFilterPresetConf { get; } = new Feature("filter_preset_conf");
        public Feature LicenseFeatMultiflex { get; } = new Feature("multiflex");
        public Feature LicenseFeatNAVTEX { get; } = new Feature("navtex_wf");
        public Feature LicenseFeatNoiseFloor { get; } = new Feature("noise_floor");
        public Feature LicenseFeatNoiseReduction { get; } = new Feature("noise_reduction");
        public Feature LicenseFeatPanadapterVisuals { get; } = new Feature("panadapter_visuals");
        public Feature LicenseFeatRapidmLogging { get; } = new Feature("rapidm_logging");
        public Feature LicenseFeatRapidmModemOption { get; } = new Feature("rapidm_modem_option");
        public Feature LicenseFeatSmartlink { get; } = new Feature("smartlink");
        public Feature LicenseFeatWFP { get; } = new Feature("wfp");

        public string RadioID => _radio.Serial;
        public DateTime LicenseIssueDate => default;
        public DateTime LicenseLastRefreshDate { get => Get<DateTime>(); internal set => Set(value); }
        /// <summary>
        /// The SmartSDR+ flags stay false and the expiry dates stay at DateTime's default here,
        /// whereas FlexLib fills them from the radio's license.
        /// </summary>
        public bool IsSmartSDRPlus => false;
        public bool IsSmartSDRPlusEA => false;
        public DateTime SsdrPlusExpiration => default;
        public DateTime SsdrEarlyAccessExpiration => default;
        public int LicenseHighestMajorVersion => (int)(_radio.Version >> 48);
        public string LicenseRegion => _radio.RegionCode;

        // A license command ("license set=<key>") goes to the radio, which grants nothing
        public void SendFeatureLicenseCommand(string command) => _radio.SendCommandAsync(command);
    }
}
