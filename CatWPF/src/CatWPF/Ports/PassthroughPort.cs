/*
 * Relays raw bytes between a port connection and a USB passthrough cable chosen by its serial
 * number. Bytes from the port are written to the cable, bytes from the cable are echoed back to
 * the port, and both directions are logged. The cable is looked up again when the serial changes
 * or when the main view model's cable list changes. The PTCable setter moves the cable event
 * subscriptions and configures the connection for the cable. Text commands are not interpreted.
 */
using System;
using System.ComponentModel;
using System.Text;

using log4net;

using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

using CatWPF.ViewModels;

namespace CatWPF.Ports
{
    public class PassthroughPort : PortBase, IPort, IDisposable
    {
        /// <summary>
        /// The connection is switched to byte-buffer mode before subscribing, so data arrives as
        /// byte arrays. Setting PassthroughCableSerial also looks up the cable.
        /// </summary>
        public PassthroughPort(string usbcable_serial, IPortCommunication port_comm,
            IMainViewModel mainViewModel, ILog logger, string name = "")
            : base(mainViewModel, logger, name)
        {
            _portComm = port_comm;

            PassthroughCableSerial = usbcable_serial;

            if (_portComm != null)
            {
                _portComm.DataMode = DataMode.ByteBuffer;
                _portComm.PortDataBufferReceived += new PortCommunication.PortDataBufferReceivedEventHandler(_portComm_PortDataBufferReceived);
            }

            // mainViewModel must be non-null.
            mainViewModel.UsbPassthroughCableListChanged += new MainViewModel.UsbPassthroughCableListChangedEventHandler(MainViewModel_UsbPassthroughCableListChanged);
        }

        private void MainViewModel_UsbPassthroughCableListChanged()
        {
            UpdateUsbPassthroughCableReference();
        }

        public void Dispose()
        {
            if (_portComm != null)
            {
                _portComm.PortDataBufferReceived -= new PortCommunication.PortDataBufferReceivedEventHandler(_portComm_PortDataBufferReceived);
            }
        }

        /// <summary>
        /// Assigning the same connection returns early. Otherwise the base setter would close it
        /// and events would be rewired. A new connection is set to byte-buffer mode again.
        /// </summary>
        public override IPortCommunication PortComm
        {
            get { return _portComm; }
            set
            {
                if (_portComm == value)
                {
                    return;
                }

                if (_portComm != null)
                {
                    _portComm.PortDataBufferReceived -= new PortCommunication.PortDataBufferReceivedEventHandler(_portComm_PortDataBufferReceived);
                }

                base.PortComm = value;

                if (_portComm != null)
                {
                    _portComm.DataMode = DataMode.ByteBuffer;
                    _portComm.PortDataBufferReceived += new PortCommunication.PortDataBufferReceivedEventHandler(_portComm_PortDataBufferReceived);
                }
            }
        }

        /// <summary>
        /// The lookup runs only when the serial actually changes. The base setter stores the value
        /// and raises the change first.
        /// </summary>
        public override string PassthroughCableSerial {
            get { return _passthroughCableSerial; }
            set
            {
                if (_passthroughCableSerial != value)
                {
                    base.PassthroughCableSerial = value;
                    UpdateUsbPassthroughCableReference();
                }
            }
        }

        private UsbPassthroughCable _ptCable;

        /// <summary>
        /// Moves both cable event handlers from the old cable to the new one. SetupPassthrough runs
        /// each time a non-null cable is attached. Setting null just detaches the old cable.
        /// </summary>
        private UsbPassthroughCable PTCable
        {
            get { return _ptCable; }
            set
            {
                if (_ptCable == value)
                {
                    return;
                }

                if (_ptCable != null)
                {
                    _ptCable.PropertyChanged -= _ptCable_PropertyChanged;
                    _ptCable.DataReceived -= _ptCable_DataReceived;
                }

                _ptCable = value;

                if (_ptCable != null)
                {
                   _ptCable.PropertyChanged += _ptCable_PropertyChanged;
                   _ptCable.DataReceived += _ptCable_DataReceived;
                   _portComm?.SetupPassthrough(_ptCable);
                }
            }
        }

        private void _ptCable_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_ptCable == null)
            {
                return;
            }

            switch(e.PropertyName)
            {
                case "Enabled":
                    {
                        // Assigning Disabled to itself re-raises PropertyChanged("Disabled")
                        // without changing the value, because the base setter always raises.
                        Disabled = Disabled;
                    }
                    break;
                // A change to Speed or StopBits applies the cable's settings to the connection
                // again.
                case "Speed":
                case "StopBits":
                    _portComm?.SetupPassthrough(_ptCable);
                    break;
                default:
                    break;
            }
        }

        private void _ptCable_DataReceived(UsbPassthroughCable cable, byte[] data)
        {
            // emulate the Flex behavior, in that any data received from a passthrough cable can
            // be echoed back to the com port

            if (_portComm == null || data == null || data.Length == 0)
            {
                return;
            }

            // Logged as a reply before being written to the port.
            OnReplyBufferSent(data);

            _portComm?.ReplyBuffer(data);
        }

        private void UpdateUsbPassthroughCableReference()
        {
            PTCable = _mainViewModel.GetUsbPassthroughCableBySerial(_passthroughCableSerial);
        }

        /// <summary>
        /// There is no lock, unlike the text ports. If no cable is resolved, the data is logged and
        /// then dropped.
        /// </summary>
        private void _portComm_PortDataBufferReceived(byte[] buffer)
        {
            OnDataBufferReceived(buffer);

            // pass the data through to the selected cable

            _ptCable?.WriteBase64(buffer);
        }

        public void ProcessCommand(string command)
        {
            private_ProcessCommand(command);
        }

        /// <summary>
        /// Without a cable nothing happens. Otherwise the command's UTF-8 bytes go to the cable.
        /// The result is always null.
        /// </summary>
        public string TestCommand(string command)
        {
            if(_ptCable == null)
            {
                return null;
            }

            _ptCable?.WriteBase64(Encoding.UTF8.GetBytes(command));

            private_ProcessCommand(command);

            return null;
        }

        private void private_ProcessCommand(string command)
        {
            ; // we don't use this function in the passthru port because it doesn't really process any commands
        }
    }
}
