using Flex.Smoothlake.FlexLib;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// A frequency source a USB cable can follow, with the lists the user picks from for it.
    /// </summary>
    public class UsbCableSource
    {
        /// <summary>
        /// Matched against the cable's source value to find the entry shown as selected.
        /// </summary>
        public UsbCableFreqSource UnderlyingEnumValue { get; set; }
        public string Name { get; set; }
        public bool HasRxAntList { get; set; }
        public bool HasTxAntList { get; set; }
        public bool HasSliceList { get; set; }
    }
}
