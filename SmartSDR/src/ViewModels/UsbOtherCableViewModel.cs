/*
 * Wraps a cable of no specific type using only the base view model's behaviour, passing the cable
 * straight to the base constructor.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    public class UsbOtherCableViewModel : UsbCableViewModel
    {
        #region Constructors
        public UsbOtherCableViewModel(IUsbCable otherUsbCable)
            : base(otherUsbCable)
        {
        }
        #endregion Constructors

        #region Methods

        #endregion Methods
        #region Properties
        #endregion Properties
    }
}
