/*
 * Keeps five serial-port settings (speed, data bits, stop bits, parity, flow control) of a
 * passthrough cable in sync in both directions, on top of the shared cable state kept by the base
 * view model. Each setter writes its new value to the cable and then raises a notification for the
 * UI. The handler copies values the cable reports into the fields and raises the same property
 * names. The base constructor runs first and subscribes to the same cable's PropertyChanged event
 * for name, type, presence and logging, so both handlers see every event.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using Flex.Util;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// A Serial Port is passed through to a local virtual COM Port 
    /// Use this serial port like you would any other serial port and 
    /// specify the virtual COM port in your logging software.
    /// </summary>
    public class UsbPassthroughCableViewModel : UsbCableViewModel
    {
        private IUsbPassthroughCable _usbPassthroughCable;

        private SerialSpeed _speed;
        private SerialDataBits _dataBits;
        private SerialStopBits _stopBits;
        private SerialParity _parity;
        private SerialFlowControl _flowControl;

        /// <summary>
        /// Creates a new UsbPassthroughCableViewModel
        /// </summary>
        /// <param name="usbPassthroughCable">a IUsbPassthroughCable object that the model will use to construct.</param>
        public UsbPassthroughCableViewModel(IUsbPassthroughCable usbPassthroughCable) : base(usbPassthroughCable)
        {
            _usbPassthroughCable = usbPassthroughCable;
            // The handler is attached before the fields are read, so a change reported between
            // these steps still leaves each field holding the cable's latest value.
            _usbPassthroughCable.PropertyChanged += _usbPassthroughCable_PropertyChanged;

            _speed = _usbPassthroughCable.Speed;
            _dataBits = _usbPassthroughCable.DataBits;
            _parity = _usbPassthroughCable.Parity;
            _stopBits = _usbPassthroughCable.StopBits;
            _flowControl = _usbPassthroughCable.FlowControl;
        }

        /// <summary>
        /// Property change notifications for the model 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _usbPassthroughCable_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Check if this is the IUsbPassthroughCable object
            IUsbPassthroughCable _tmp = sender as IUsbPassthroughCable;
            // Events from senders that aren't passthrough cables are ignored, and names handled by
            // the base class, such as Name or CableType, match no case here and do nothing.
            if(_tmp == null)
            {
                // Did not recognize, bail out of the call 
                return;
            }
            // Update the underlying module
            switch (e.PropertyName)
            {
                // Fields are assigned directly instead of through the setters, so a value that
                // came from the cable is not written back to it.
                case "DataBits":
                    _dataBits = _tmp.DataBits;
                    RaisePropertyChanged("DataBits");
                break;

                case "Speed":
                    _speed = _tmp.Speed;
                    RaisePropertyChanged("Speed");
                    break;

                case "Parity":
                    _parity = _tmp.Parity;
                    RaisePropertyChanged("Parity");
                    break;

                case "StopBits":
                    _stopBits = _tmp.StopBits;
                    RaisePropertyChanged("StopBits");
                    break;

                case "FlowControl":
                    _flowControl = _tmp.FlowControl;
                    RaisePropertyChanged("FlowControl");
                    break;
            }
        }

        #region Properties
        public SerialSpeed Speed 
        {
            get {return _speed;}
            set 
            {
                // An unchanged value returns early, so nothing is sent to the cable and no
                // notification is raised.
                if(_speed == value)
                    return;
                _speed = value;
                // The local field is updated before the cable write, so the UI reads the new value
                // even if the cable reports the change later.
                _usbPassthroughCable.Speed = _speed;
                RaisePropertyChanged("Speed");
            }
        }

        /// <summary>
        /// Data bits, stop bits, parity and flow control below follow the same compare,
        /// write-through and notify pattern as Speed.
        /// </summary>
        public SerialDataBits DataBits
        {
            get { return _dataBits; }
            set 
            {
                if(_dataBits == value)
                    return;
                _dataBits = value;
                _usbPassthroughCable.DataBits = _dataBits;
                RaisePropertyChanged("DataBits");
            }
        }

        public SerialStopBits StopBits
        {
            get { return _stopBits; }
            set 
            {
                if(_stopBits == value)
                    return;
                _stopBits = value;
                _usbPassthroughCable.StopBits = _stopBits;
                RaisePropertyChanged("StopBits"); 
            }
        }

        public SerialParity Parity
        {
            get { return _parity; }
            set
            {
                if(_parity == value)
                    return;
                _parity = value;
                _usbPassthroughCable.Parity = _parity;
                RaisePropertyChanged("Parity"); 
            }
        }

        public SerialFlowControl FlowControl
        {
            get { return _flowControl; }
            set 
            {
                if(_flowControl == value)
                    return;
                _flowControl = value;
                _usbPassthroughCable.FlowControl = _flowControl;
                RaisePropertyChanged("FlowControl"); 
            }
        }
        #endregion

    }
}
