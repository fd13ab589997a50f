/*
 * Shared base for ports. It holds the main view model, the logger, the current connection, slice
 * selection by letter, the passthrough serial, spot lifetime, name and flags, and raises
 * PropertyChanged for each. Replacing the connection closes the old one, and Disabled then follows
 * the new one. Subclasses call the On* helpers, which make data printable, prefix a header naming
 * the port and direction, and raise DataReceived or ReplySent. The constructor subscribes the
 * base's own handlers so that these events also go to the logger at debug level.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

using log4net;

using Flex.Util;
using Flex.UiWpfFramework.Mvvm;

using Flex.Smoothlake.FlexLib;

using CatWPF.ViewModels;

namespace CatWPF.Ports
{
    public class PortBase : ObservableObject
    {
        protected IMainViewModel _mainViewModel;
        private ILog _logger;

        protected IPortCommunication _portComm;

        /// <summary>
        /// Subscribing its own handlers means DataReceived and ReplySent always have a listener
        /// until Close, so logging works without outside subscribers.
        /// </summary>
        public PortBase(IMainViewModel mainViewModel, ILog logger, string name = "")
        {
            _mainViewModel = mainViewModel;

            _logger = logger;

            _name = name;

            DataReceived += PortBase_DataReceived;
            ReplySent += PortBase_ReplySent;
        }

        /// <summary>
        /// Closes the connection and removes the logging handlers, but keeps the connection
        /// reference.
        /// </summary>
        public void Close()
        {
            if(_portComm != null)
            {
                _portComm.Close();
            }

            DataReceived -= PortBase_DataReceived;
            ReplySent -= PortBase_ReplySent;
        }

        /// <summary>
        /// Subclasses detach their data handlers before calling this. The old connection is closed
        /// and unsubscribed before the field is replaced.
        /// </summary>
        public virtual IPortCommunication PortComm
        {
            get { return _portComm; }
            set {
                if(_portComm != null)
                {
                    _portComm.Close();
                    _portComm.PropertyChanged -= _portComm_PropertyChanged;

                    // remove the vsp pair, so that the port doesn't stay in a "locked" state in cases where a logging port is
                    // the client and it is deleted without closing it.
                    if ((_portComm.PortCommType == PortCommunicationType.Serial) &&
                        (_portComm.SerialPortType == SerialPortType.FlexVSP) && 
                        _mainViewModel != null)
                    {
                        _mainViewModel.RemoveVSPPair(_portComm.ServerSerialPortName, _portComm.ClientSerialPortName);
                    }
                }

                _portComm = value;

                RaisePropertyChanged("PortComm");

                if (_portComm == null)
                {
                    // With no connection the port is shown as disabled.
                    Disabled = true;
                    return;
                }

                // The Disabled setter already raises the change, so the next line raises it a
                // second time.
                Disabled = _portComm.Disabled;
                RaisePropertyChanged("Disabled");

                _portComm.PropertyChanged += _portComm_PropertyChanged;
            }
        }

        /// <summary>
        /// Only the Disabled property is mirrored. Senders that are not IPortCommunication are
        /// ignored.
        /// </summary>
        private void _portComm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IPortCommunication port_comm = sender as IPortCommunication;

            if (port_comm == null)
            {
                return;
            }

            switch(e.PropertyName)
            {
                case "Disabled":
                    {
                        Disabled = port_comm.Disabled;
                    }
                    break;
                default:
                    break;
            }
        }

        private bool _disabled;

        /// <summary>
        /// The setter raises PropertyChanged even when the value is unchanged, and PassthroughPort
        /// uses that to refresh bindings.
        /// </summary>
        public bool Disabled
        {
            get { return _disabled; }
            set
            {
                _disabled = value;
                RaisePropertyChanged("Disabled");
            }
        }

        protected string _sliceIndex;

        /// <summary>
        /// Accepts one letter A–H in either case and stores it uppercase, so "b" becomes "B".
        /// Anything else is ignored silently, and the view model is looked up only on a real
        /// change.
        /// </summary>
        public virtual string SliceIndex
        {
            get { return _sliceIndex; }
            set
            {
                if(value.Length != 1 || value.ToUpper()[0] < 'A' || value.ToUpper()[0] > 'H')
                {
                    return;
                }

                value = value.ToUpper();

                if (_sliceIndex != value)
                {
                    _sliceIndex = value;

                    SliceViewModel = _mainViewModel.GetSliceViewModelByIndex(_sliceIndex);

                    RaisePropertyChanged("SliceIndex");
                }
            }
        }
        protected string _sliceIndex2;

        /// <summary>
        /// Null or empty clears the index and SliceViewModel2. When the index is already null, an
        /// empty string still raises the change again, because "" is not equal to null.
        /// </summary>
        public virtual string SliceIndex2
        {
            get { return _sliceIndex2; }
            set
            {
                if(value == null || value == "")
                {
                    if (_sliceIndex2 != value)
                    {
                        _sliceIndex2 = null;

                        RaisePropertyChanged("SliceIndex2");

                        SliceViewModel2 = null;
                    }

                    return;
                }

                if (value.Length != 1 || value.ToUpper()[0] < 'A' || value.ToUpper()[0] > 'H')
                {
                    return;
                }

                value = value.ToUpper();

                if (_sliceIndex2 != value)
                {
                    _sliceIndex2 = value;

                    SliceViewModel2 = _mainViewModel.GetSliceViewModelByIndex(_sliceIndex2);

                    RaisePropertyChanged("SliceIndex2");
                }
            }
        }

        protected SliceViewModel _sliceViewModel;

        public virtual SliceViewModel SliceViewModel
        {
            get { return _sliceViewModel; }
            set
            {
                if (_sliceViewModel != value)
                {
                    _sliceViewModel = value;
                    RaisePropertyChanged("SliceViewModel");
                }
            }
        }

        protected SliceViewModel _sliceViewModel2;

        public virtual SliceViewModel SliceViewModel2
        {
            get { return _sliceViewModel2; }
            set
            {
                if (_sliceViewModel2 != value)
                {
                    _sliceViewModel2 = value;
                    RaisePropertyChanged("SliceViewModel2");
                }
            }
        }

        private bool _autoSwitchTXSlice = true;
        public bool AutoSwitchTXSlice
        {
            get { return _autoSwitchTXSlice; }
            set
            {
                if (_autoSwitchTXSlice != value)
                {
                    _autoSwitchTXSlice = value;
                    RaisePropertyChanged("AutoSwitchTXSlice");
                }
            }
        }


        protected bool _autoRemoveSplitSlice = true;

        public bool AutoRemoveSplitSlice
        {
            get { return _autoRemoveSplitSlice; }
            set
            {
                if (_autoRemoveSplitSlice != value)
                {
                    _autoRemoveSplitSlice = value;
                    RaisePropertyChanged("AutoRemoveSplitSlice");
                }
            }
        }

        protected string _passthroughCableSerial;

        public virtual string PassthroughCableSerial
        {
            get { return _passthroughCableSerial; }
            set
            {
                if (_passthroughCableSerial == value)
                {
                    return;
                }

                _passthroughCableSerial = value;
                RaisePropertyChanged("PassthroughCableSerial");
            }
        }

        /// <summary>
        /// Copied onto each spot the N1MM port creates. The setter raises the change even when the
        /// value is the same.
        /// </summary>
        private int _lifetimeSeconds;

        public int LifetimeSeconds
        {
            get { return _lifetimeSeconds; }
            set
            {
                _lifetimeSeconds = value;
                RaisePropertyChanged("LifetimeSeconds");
            }
        }

        private string _name;

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }
        public event DataReceivedEventHandler DataReceived;

        /// <summary>
        /// Non-printable characters are converted before logging, and the header comes from
        /// GetLoggingHeader.
        /// </summary>
        protected void OnDataReceived(string data)
        {
            if (DataReceived == null)
            {
                return;
            }

            data = StringHelper.HandleNonPrintableChars(data);
            string header = GetLoggingHeader(false);
            DataReceived(header + data);
        }

        protected void OnDataBufferReceived(byte[] buffer)
        {
            if (DataReceived == null)
            {
                return;
            }

            // Same as OnDataReceived, but the printable text is built from the raw bytes.
            string data = StringHelper.HandleNonPrintableChars(buffer);
            string header = GetLoggingHeader(false);
            DataReceived(header + data);
        }

        public event ReplySentEventHandler ReplySent;

        protected void OnReplySent(string reply)
        {
            if (ReplySent == null)
            {
                return;
            }

            reply = StringHelper.HandleNonPrintableChars(reply);
            string header = GetLoggingHeader(true);
            ReplySent(header + reply);
        }

        protected void OnReplyBufferSent(byte[] buffer)
        {
            if (ReplySent == null)
            {
                return;
            }

            string reply = StringHelper.HandleNonPrintableChars(buffer);
            string header = GetLoggingHeader(true);
            ReplySent(header + reply);
        }

        /// <summary>
        /// Examples: "TCP 5002 [rcvd]: " and "COM3 [sent]: ". For FlexVSP the labels are swapped,
        /// so incoming data is tagged [sent] and replies [rcvd], with the client process name in
        /// parentheses when known. With no connection only the label is returned. An unlisted
        /// serial type returns "".
        /// </summary>
        private string GetLoggingHeader(bool is_reply)
        {
            string header = "";

            if(_portComm == null)
            {
                if(is_reply == false)
                {
                    header = " [rcvd]: ";
                }
                else
                {
                    header += " [sent]: ";
                }
                return header;
            }

            PortCommunicationType port_type = _portComm.PortCommType;

            switch(port_type)
            {
                case PortCommunicationType.Serial:
                    {
                        SerialPortType serial_port_type = _portComm.SerialPortType;

                        switch(serial_port_type)
                        {
                            case SerialPortType.Existing:
                                {
                                    header = _portComm.ExistingSerialPortName;

                                    if (is_reply == false)
                                    {
                                        header += " [rcvd]: ";
                                    }
                                    else
                                    {
                                        header += " [sent]: ";
                                    }
                                }
                                break;
                            case SerialPortType.FlexVSP:
                                {
                                    header = _portComm.ClientSerialPortName;

                                    if(_portComm.ClientSerialProcessName != "")
                                    {
                                        header = header + " (" + _portComm.ClientSerialProcessName + ")";
                                    }

                                    if (is_reply == false)
                                    {
                                        header += " [sent]: ";
                                    }
                                    else
                                    {
                                        header += " [rcvd]: ";
                                    }
                                }
                                break;
                        }
                    }
                    break;
                case PortCommunicationType.TCP:
                    {
                        header = "TCP " + _portComm.TCPPortNumber.ToString();

                        if (is_reply == false)
                        {
                            header += " [rcvd]: ";
                        }
                        else
                        {
                            header += " [sent]: ";
                        }
                    }
                    break;
                case PortCommunicationType.UDP:
                    {
                        header = "UDP " + _portComm.UDPPortNumber.ToString();

                        if (is_reply == false)
                        {
                            header += " [rcvd]: ";
                        }
                        else
                        {
                            header += " [sent]: ";
                        }
                    }
                    break;
            }

            return header;
        }

        /// <summary>
        /// Writes nothing when no connection is set. Trimming removes the trailing line breaks of
        /// commands.
        /// </summary>
        private void PortBase_DataReceived(string data)
        {
            if (_portComm == null)
            {
                return;
            }

            _logger.Debug(data.Trim());
        }

        private void PortBase_ReplySent(string reply)
        {
            if (_portComm == null)
            {
                return;
            }

            _logger.Debug(reply.Trim());
        }

        /// <summary>
        /// Static, so one lock is shared by every port of every subclass, and their data handlers
        /// never run at the same time.
        /// </summary>
        protected static object _lockObj = new object();
    }
}
