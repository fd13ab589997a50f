/*
 * Adds serial-port settings to the base cable view model for a passthrough cable. The constructor
 * runs the base constructor, then attaches its own PropertyChanged handler and reads speed, data
 * bits, parity, stop bits and flow control from the cable. Each setter skips unchanged values,
 * writes to the cable and raises a notification. The handler copies cable-side changes into the
 * fields and raises the same notifications, without writing back to the cable. The base class
 * handler keeps covering name, type, presence and logging.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using SmartSDR.Utils.Wpf;
using System.ComponentModel;

namespace SmartSDR.ViewModels
{
    public class UsbPassthroughCableViewModel : UsbCableViewModel
    {
        private readonly IUsbPassthroughCable _usbPassthroughCable;

        private SerialSpeed _speed;
        private SerialDataBits _dataBits;
        private SerialStopBits _stopBits;
        private SerialParity _parity;
        private SerialFlowControl _flowControl;

        #region Constructors
        public UsbPassthroughCableViewModel(IUsbPassthroughCable usbPassthroughCable)
            : base(usbPassthroughCable)
        {
            _usbPassthroughCable = usbPassthroughCable;
            // This handler runs alongside the one attached by the base constructor; each reacts
            // only to its own property names.
            _usbPassthroughCable.PropertyChanged += _usbPassthroughCable_PropertyChanged;
            _speed = _usbPassthroughCable.Speed;
            _dataBits = _usbPassthroughCable.DataBits;
            _parity = _usbPassthroughCable.Parity;
            _stopBits = _usbPassthroughCable.StopBits;
            _flowControl = _usbPassthroughCable.FlowControl;
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Events from a sender that is not an IUsbPassthroughCable are ignored. Names not listed
        /// here fall through with no effect, leaving them to the base handler.
        /// </summary>
        private void _usbPassthroughCable_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is IUsbPassthroughCable usbPassthroughCable))
                return;

            switch (e.PropertyName)
            {
                case "DataBits":
                    _dataBits = usbPassthroughCable.DataBits;
                    RaisePropertyChanged("DataBits");
                    break;
                case "Speed":
                    _speed = usbPassthroughCable.Speed;
                    RaisePropertyChanged("Speed");
                    break;
                case "Parity":
                    _parity = usbPassthroughCable.Parity;
                    RaisePropertyChanged("Parity");
                    break;
                case "StopBits":
                    _stopBits = usbPassthroughCable.StopBits;
                    RaisePropertyChanged("StopBits");
                    break;
                case "FlowControl":
                    _flowControl = usbPassthroughCable.FlowControl;
                    RaisePropertyChanged("FlowControl");
                    break;
            }
        }
        #endregion Methods
        #region Properties
        /// <summary>
        /// The same value is ignored, so the cable is written to only on a real change and a
        /// round-trip from the handler does not loop.
        /// </summary>
        public SerialSpeed Speed
        {
            get => _speed;
            set
            {
                if (_speed != value)
                {
                    _speed = value;
                    _usbPassthroughCable.Speed = _speed;
                    RaisePropertyChanged("Speed");
                }
            }
        }

        public SerialDataBits DataBits
        {
            get => _dataBits;
            set
            {
                if (_dataBits != value)
                {
                    _dataBits = value;
                    _usbPassthroughCable.DataBits = _dataBits;
                    RaisePropertyChanged("DataBits");
                }
            }
        }

        public SerialStopBits StopBits
        {
            get => _stopBits;
            set
            {
                if (_stopBits != value)
                {
                    _stopBits = value;
                    _usbPassthroughCable.StopBits = _stopBits;
                    RaisePropertyChanged("StopBits");
                }
            }
        }

        public SerialParity Parity
        {
            get => _parity;
            set
            {
                if (_parity != value)
                {
                    _parity = value;
                    _usbPassthroughCable.Parity = _parity;
                    RaisePropertyChanged("Parity");
                }
            }
        }

        public SerialFlowControl FlowControl
        {
            get => _flowControl;
            set
            {
                if (_flowControl != value)
                {
                    _flowControl = value;
                    _usbPassthroughCable.FlowControl = _flowControl;
                    RaisePropertyChanged("FlowControl");
                }
            }
        }

        #endregion Properties
    }
}
