using Flex.Smoothlake.FlexLib;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// What drives a USB bit cable's pin, with the settings the user gives for it.
    /// </summary>
    public class UsbCableOutputType
    {
        public UsbBitCableOutputType UnderlyingEnumValue { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// These flags say which pin settings apply to this output type.
        /// </summary>
        public bool HasFrequencyRange { get; set; }
        public bool HasBandList { get; set; }
        public bool CanChangePinPolarity { get; set; }
    }
}
