/*
 * Extends the base cable view model with band and preamp settings for an LDPA cable. Both values
 * are read from the cable at construction. Each setter writes to the cable and raises a
 * notification. A second PropertyChanged handler, alongside the base class handler, copies
 * cable-side Band and IsPreampOn changes into the fields without writing them back.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using System.ComponentModel;


namespace SmartSDR.ViewModels
{
    public class UsbLdpaCableViewModel : UsbCableViewModel
    {
        private readonly IUsbLdpaCable _usbLdpaCable;
        private LdpaBand _band;
        private bool _isPreampOn;

        #region Constructors
        public UsbLdpaCableViewModel(IUsbLdpaCable usbLdpaCable)
            : base(usbLdpaCable)
        {
            _usbLdpaCable = usbLdpaCable;
            // Attached after the base constructor's handler, so both react to the same events,
            // each for its own property names.
            _usbLdpaCable.PropertyChanged += _usbLdpaCable_PropertyChanged;
            _band = _usbLdpaCable.Band;
            _isPreampOn = _usbLdpaCable.IsPreampOn;
        }
        #endregion Constructors

        #region Methods

        #endregion Methods
        #region Properties

        public LdpaBand Band
        {
            get => _band;
            set
            {
                if (_band != value)
                {
                    _band = value;
                    _usbLdpaCable.Band = _band;
                    RaisePropertyChanged("Band");
                }
            }
        }

        public bool IsPreampOn
        {
            get => _isPreampOn;
            set
            {
                if (_isPreampOn != value)
                {
                    _isPreampOn = value;
                    _usbLdpaCable.IsPreampOn = _isPreampOn;
                    RaisePropertyChanged("IsPreampOn");
                }
            }
        }

        /// <summary>
        /// Only Band and IsPreampOn are handled here; the base class handler covers the rest.
        /// </summary>
        private void _usbLdpaCable_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is IUsbLdpaCable ldpaCable))
                return;

            switch (e.PropertyName)
            {
                case "Band":
                    _band = ldpaCable.Band;
                    RaisePropertyChanged("Band");
                    break;
                case "IsPreampOn":
                    _isPreampOn = ldpaCable.IsPreampOn;
                    RaisePropertyChanged("IsPreampOn");
                    break;
            }

        }
        #endregion Properties
    }
}
