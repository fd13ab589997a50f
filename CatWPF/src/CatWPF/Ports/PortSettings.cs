/*
 * Holds the user-editable settings for one port as bindable properties, most of which raise a
 * change notification when their value changes. The class is marked Serializable so instances can
 * be stored and restored. Stop bits and flow control each exist twice, as an enum and as display
 * text, and each setter keeps its partner in step through private conversion methods. Copy moves
 * every property from one instance to another through the public setters, so the destination
 * raises notifications for what changes.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Windows;
using Flex.UiWpfFramework.Mvvm;

namespace CatWPF.Ports
{
    /// <summary>
    /// Marks every field, private backing fields included, as part of the serialized form for
    /// serializers that honor this attribute.
    /// </summary>
    [Serializable]
    public class PortSettings : ObservableObject
    {
        #region Constructor

        /// <summary>
        /// Every field keeps its initializer: 9600 baud, 8 data bits, one stop bit, flow control
        /// text "None", a lifetime of 3600 and both auto options true. Everything else starts null,
        /// false or at its type's zero value.
        /// </summary>
        public PortSettings()
        {

        }
        #endregion

        #region Public Members

        private string _protocol;
        public string Protocol
        {
            get { return _protocol; }
            set
            {
                // Returning on an equal value means rebinding the same value raises no
                // notification; most setters below follow this pattern.
                if (this._protocol == value) return;
                this._protocol = value;
                this.RaisePropertyChanged("Protocol");
            }
        }

        private PortCommunicationType _portCommType;
        public PortCommunicationType PortCommType
        {
            get { return _portCommType; }
            set
            {
                if (this._portCommType == value) return;
                this._portCommType = value;
                this.RaisePropertyChanged("PortCommType");
            }
        }

        private SerialPortType _serialPortType;
        public SerialPortType SerialPortType
        {
            get { return _serialPortType; }
            set
            {
                if (this._serialPortType == value) return;
                this._serialPortType = value;
                this.RaisePropertyChanged("SerialPortType");
            }
        }

        private ushort _tcpPortNumber;
        public ushort TCPPortNumber
        {
            get { return this._tcpPortNumber; }
            set
            {
                if (this._tcpPortNumber == value) return;
                this._tcpPortNumber = value;
                this.RaisePropertyChanged("TCPPortNumber");
            }
        }

        private ushort _udpPortNumber;
        public ushort UDPPortNumber
        {
            get { return this._udpPortNumber; }
            set
            {
                if (this._udpPortNumber == value) return;
                this._udpPortNumber = value;
                this.RaisePropertyChanged("UDPPortNumber");
            }
        }

        /// <summary>
        /// LifetimeSeconds, Name, SerialPortBaudRate, SerialPortDataBits and SerialPortParity are
        /// the five setters with no equality check. Assigning their current value still raises a
        /// notification, so Copy always raises these five.
        /// </summary>
        private int _lifetimeSeconds = 3600;
        public int LifetimeSeconds
        {
            get { return this._lifetimeSeconds; }
            set
            {
                this._lifetimeSeconds = value;
                this.RaisePropertyChanged("LifetimeSeconds");
            }
        }

        private string _name;
        public string Name
        {
            get { return this._name; }
            set
            {
                this._name = value;
                this.RaisePropertyChanged("Name");
            }
        }

        private string _sliceIndex;
        public string SliceIndex
        {
            get { return this._sliceIndex; }
            set
            {
                if (this._sliceIndex == value) return;
                this._sliceIndex = value;
                this.RaisePropertyChanged("SliceIndex");
            }
        }

        private string _sliceIndex2;
        public string SliceIndex2
        {
            get { return this._sliceIndex2; }
            set
            {
                if (this._sliceIndex2 == value) return;
                this._sliceIndex2 = value;
                this.RaisePropertyChanged("SliceIndex2");
            }
        }

        private string _serverSerialPortName;
        public string ServerSerialPortName
        {
            get { return this._serverSerialPortName; }
            set
            {
                if (this._serverSerialPortName == value) return;
                this._serverSerialPortName = value;
                this.RaisePropertyChanged("ServerSerialPortName");
            }
        }

        private string _clientSerialPortName;
        public string ClientSerialPortName
        {
            get { return this._clientSerialPortName; }
            set
            {
                if (this._clientSerialPortName != value)
                {
                    this._clientSerialPortName = value;
                    this.RaisePropertyChanged("ClientSerialPortName");
                }
            }
        }

        private string _existingSerialPortName;
        public string ExistingSerialPortName
        {
            get { return this._existingSerialPortName; }
            set
            {
                if (this._existingSerialPortName != value)
                {
                    this._existingSerialPortName = value;
                    this.RaisePropertyChanged("ExistingSerialPortName");
                }
            }
        }

        private int _serialPortBaudRate = 9600;
        public int SerialPortBaudRate
        {
            get { return _serialPortBaudRate; }
            set
            {
                _serialPortBaudRate = value;
                this.RaisePropertyChanged("SerialPortBaudRate");
            }
        }

        private int _serialPortDataBits = 8;
        public int SerialPortDataBits
        {
            get { return this._serialPortDataBits; }
            set
            {
                this._serialPortDataBits = value;
                this.RaisePropertyChanged("SerialPortDataBits");
            }
        }

        private Parity _serialPortParity;
        public Parity SerialPortParity
        {
            get { return this._serialPortParity; }
            set
            {
                this._serialPortParity = value;
                this.RaisePropertyChanged("SerialPortParity");
            }
        }

        /// <summary>
        /// Display text for the stop bits. Setting it writes the enum field directly rather than
        /// through SerialPortStopBits, so only the SerialPortStopBitsStr notification is raised.
        /// Unrecognised text such as "3" is kept as text but maps to StopBits.None.
        /// </summary>
        private string _serialPortStopBitsStr = "1";
        public string SerialPortStopBitsStr
        {
            get { return _serialPortStopBitsStr; }
            set
            {
                if (this._serialPortStopBitsStr != value)
                {
                    this._serialPortStopBitsStr = value;
                    this._serialPortStopBits = StringToStopBits(this._serialPortStopBitsStr);

                    this.RaisePropertyChanged("SerialPortStopBitsStr");
                }
            }
        }

        private StopBits _serialPortStopBits = StopBits.One;
        public StopBits SerialPortStopBits
        {
            get { return this._serialPortStopBits; }
            // Setting the enum converts it to text and assigns SerialPortStopBitsStr, which
            // converts back and raises the only notification. For example, StopBits.Two stores
            // Two, sets the text to "2", and converts back to Two; listeners see a
            // SerialPortStopBitsStr change but none named SerialPortStopBits.
            set
            {
                if (this._serialPortStopBits != value)
                {
                    this._serialPortStopBits = value;
                    this.SerialPortStopBitsStr = StopBitsToString(this._serialPortStopBits);
                }
            }
        }

        /// <summary>
        /// Maps the four StopBits values to text. Any other value gives an empty string, which
        /// StringToStopBits maps to StopBits.None.
        /// </summary>
        private string StopBitsToString(StopBits stopbits)
        {
            string str = "";
            switch (stopbits)
            {
                case StopBits.None:
                    str = "0";
                    break;
                case StopBits.One:
                    str = "1";
                    break;
                case StopBits.OnePointFive:
                    str = "1.5";
                    break;
                case StopBits.Two:
                    str = "2";
                    break;
            }

            return str;
        }

        /// <summary>
        /// Inverse of StopBitsToString for the four texts it produces. Any other input, null
        /// included, matches no case and yields StopBits.None.
        /// </summary>
        private StopBits StringToStopBits(string stopbits)
        {
            StopBits stopbits_enum = StopBits.None;
            switch (stopbits)
            {
                case "0":
                    stopbits_enum = StopBits.None;
                    break;
                case "1":
                    stopbits_enum = StopBits.One;
                    break;
                case "1.5":
                    stopbits_enum = StopBits.OnePointFive;
                    break;
                case "2":
                    stopbits_enum = StopBits.Two;
                    break;
            }

            return stopbits_enum;
        }

        /// <summary>
        /// Paired with the Handshake field in the same way as the stop bits: setting the text
        /// updates the enum directly, and only SerialPortFlowControlStr notifies.
        /// </summary>
        private string _serialPortFlowControlStr = "None";
        public string SerialPortFlowControlStr
        {
            get { return _serialPortFlowControlStr; }
            set
            {
                if (this._serialPortFlowControlStr != value)
                {
                    this._serialPortFlowControlStr = value;
                    this._serialPortFlowControl = StringToFlowControl(this._serialPortFlowControlStr);

                    this.RaisePropertyChanged("SerialPortFlowControlStr");
                }
            }
        }

        private Handshake _serialPortFlowControl;
        public Handshake SerialPortFlowControl
        {
            get { return this._serialPortFlowControl; }
            set
            {
                // For example, Handshake.RequestToSend sets the text to "RTS", which converts back
                // to RequestToSend; only the text property raises a notification.
                if (this._serialPortFlowControl != value)
                {
                    this._serialPortFlowControl = value;
                    this.SerialPortFlowControlStr = this.FlowControlToString(this._serialPortFlowControl);
                }
            }
        }

        /// <summary>
        /// These strings must match the cases in StringToFlowControl exactly, including "XON/XOFF"
        /// and "RTS &amp; XON/XOFF"; otherwise a round trip falls back to Handshake.None. Any other
        /// Handshake value gives an empty string.
        /// </summary>
        private string FlowControlToString(Handshake flowcontrol)
        {
            string str = "";
            switch (flowcontrol)
            {
                case Handshake.None:
                    str = "None";
                    break;
                case Handshake.RequestToSend:
                    str = "RTS";
                    break;
                case Handshake.XOnXOff:
                    str = "XON/XOFF";
                    break;
                case Handshake.RequestToSendXOnXOff:
                    str = "RTS & XON/XOFF";
                    break;
            }

            return str;
        }

        /// <summary>
        /// Unrecognised or null text gives Handshake.None, the same result as "None".
        /// </summary>
        private Handshake StringToFlowControl(string flowcontrol)
        {
            Handshake flowcontrol_enum = Handshake.None; ;
            switch (flowcontrol)
            {
                case "None":
                    flowcontrol_enum = Handshake.None;
                    break;
                case "RTS":
                    flowcontrol_enum = Handshake.RequestToSend;
                    break;
                case "XON/XOFF":
                    flowcontrol_enum = Handshake.XOnXOff;
                    break;
                case "RTS & XON/XOFF":
                    flowcontrol_enum = Handshake.RequestToSendXOnXOff;
                    break;
            }
            return flowcontrol_enum;
        }

        /// <summary>
        /// Together with SerialUseDTR this selects the pins read by CalculatePTTState in
        /// PortCommunication. Both start false here, and with that combination CalculatePTTState
        /// returns false whatever the pin levels.
        /// </summary>
        private bool _serialUseRTS;
        public bool SerialUseRTS
        {
            get { return this._serialUseRTS; }
            set
            {
                if (this._serialUseRTS == value) return;
                this._serialUseRTS = value;
                this.RaisePropertyChanged("SerialUseRTS");
            }
        }

        private bool _serialUseDTR;
        public bool SerialUseDTR
        {
            get { return this._serialUseDTR; }
            set
            {
                if (this._serialUseDTR == value) return;
                this._serialUseDTR = value;
                this.RaisePropertyChanged("SerialUseDTR");
            }
        }


        private bool _serialPinActiveLow;
        public bool SerialPinActiveLow
        {
            get { return this._serialPinActiveLow; }
            set
            {
                if (this._serialPinActiveLow == value) return;
                this._serialPinActiveLow = value;
                this.RaisePropertyChanged("SerialPinActiveLow");
            }
        }

        private bool _autoSwitchTXSlice = true;
        public bool AutoSwitchTXSlice
        {
            get { return this._autoSwitchTXSlice; }
            set
            {
                if (this._autoSwitchTXSlice == value) return;
                this._autoSwitchTXSlice = value;
                this.RaisePropertyChanged("AutoSwitchTXSlice");
            }
        }

        private bool _autoRemoveSplitSlice = true;
        public bool AutoRemoveSplitSlice
        {
            get { return this._autoRemoveSplitSlice; }
            set
            {
                if (this._autoRemoveSplitSlice != value)
                {
                    this._autoRemoveSplitSlice = value;
                    this.RaisePropertyChanged("AutoRemoveSplitSlice");
                }
            }
        }

        private string _passthroughCableSerial;
        /// <summary>
        /// Stored as text only; nothing in this class interprets it.
        /// </summary>
        public string PassthroughCableSerial
        {
            get { return this._passthroughCableSerial; }
            set
            {
                if (this._passthroughCableSerial == value) return;
                this._passthroughCableSerial = value;
                this.RaisePropertyChanged("PassthroughCableSerial");
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Assigns every public property of source to dest through the setters, so dest raises
        /// notifications for each change. Every property is a value type or an immutable string, so
        /// later edits to one instance do not show in the other. A null argument throws
        /// NullReferenceException on the first assignment.
        /// </summary>
        public static void Copy(PortSettings source, PortSettings dest)
        {
            dest.Protocol = source.Protocol;
            dest.PortCommType = source.PortCommType;
            dest.SerialPortType = source.SerialPortType;
            dest.TCPPortNumber = source.TCPPortNumber;
            dest.UDPPortNumber = source.UDPPortNumber;
            dest.LifetimeSeconds = source.LifetimeSeconds;
            dest.Name = source.Name;
            dest.SliceIndex = source.SliceIndex;
            dest.SliceIndex2 = source.SliceIndex2;
            dest.ServerSerialPortName = source.ServerSerialPortName;
            dest.ClientSerialPortName = source.ClientSerialPortName;
            dest.ExistingSerialPortName = source.ExistingSerialPortName;

            dest.SerialUseRTS = source.SerialUseRTS;
            dest.SerialUseDTR = source.SerialUseDTR;
            dest.SerialPinActiveLow = source.SerialPinActiveLow;

            dest.AutoSwitchTXSlice = source.AutoSwitchTXSlice;
            dest.AutoRemoveSplitSlice = source.AutoRemoveSplitSlice;
            dest.PassthroughCableSerial = source.PassthroughCableSerial;


            dest.SerialPortBaudRate = source.SerialPortBaudRate;
            dest.SerialPortDataBits = source.SerialPortDataBits;
            dest.SerialPortParity = source.SerialPortParity;
            // Copying the enum also sets dest's text through the conversion. The text copy that
            // follows is a no-op when source's text and enum agree; otherwise it leaves dest with
            // source's text and the enum converted from that text.
            dest.SerialPortStopBits = source.SerialPortStopBits;
            dest.SerialPortStopBitsStr = source.SerialPortStopBitsStr;
            // Flow control is copied the same way, enum first and then text.
            dest.SerialPortFlowControl = source.SerialPortFlowControl;
            dest.SerialPortFlowControlStr = source.SerialPortFlowControlStr;



        }
        #endregion
    }
}
