/*
 * Wraps one radio-control channel, which is a serial port, a TCP listener or a UDP socket
 * depending on the constructor used. Incoming data becomes PortDataReceived or
 * PortDataBufferReceived events, and Reply and ReplyBuffer send answers back on the same channel.
 * The constructors record the type and settings and call the matching Init method, which opens the
 * channel and sets Disabled if that fails. Retry runs Init again while Disabled is true, and Close
 * tears the channel down. Receiving happens in callbacks from the serial port and socket layers,
 * so events are raised on their worker threads; serial ports also report PTT from the CTS and DSR
 * pins as "TX0;" or "TX1;" text through the string event.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net;
using Flex.UiWpfFramework.Mvvm;


namespace CatWPF.Ports
{
    /// <summary>
    /// Derives from ObservableObject so that changes to the type, port names and Disabled raise
    /// property-changed notifications for bound views.
    /// </summary>
    public class PortCommunication : ObservableObject, IPortCommunication
    {
        #region Members

        /// <summary>
        /// Selects the branch taken by Reply, ReplyBuffer, Close and Retry; it is set only in the
        /// constructors.
        /// </summary>
        private PortCommunicationType _portCommType;
        /// <summary>
        /// Set true when opening, listening, binding or receiving fails, and false after a
        /// successful open; Retry uses it to decide whether to reopen.
        /// </summary>
        private bool _disabled;
        /// <summary>
        /// Serializes InitSerial and SerialClose so that replacing or closing _serverSerialPort
        /// happens as one step; other readers copy the field into a local and test that for null
        /// instead.
        /// </summary>
        private object lock_obj = new object();

        //-------------------------- 
        // Serial Port Members
        private SerialPort _serverSerialPort;   // this starts the port
        // these values are set before the port is opened
        private string _serverSerialPortName;   // name of Port: COM1..9
        private string _clientSerialPortName;   // name of port for Sending the radio serial data to: COM1..9 
        private string _existingSerialPortName;   // name of the existing port to answer on: COM1..9 
        private string _clientSerialProcessName = "";	// process name of app looking at the port data

        /// <summary>
        /// FlexVSP makes InitSerial open the port named by _serverSerialPortName; any other value
        /// makes it open _existingSerialPortName.
        /// </summary>
        private SerialPortType _serialPortType;
        /// <summary>
        /// These are the defaults for the three- and four-argument constructors, and only the
        /// eight-argument constructor overrides them. Parity and flow control start at their enums'
        /// zero values, Parity.None and Handshake.None.
        /// </summary>
        private int _serialPortBaudRate = 9600;
        private int _serialPortDataBits = 8;
        private Parity _serialPortParity;
        private StopBits _serialPortStopBits = StopBits.One;
        private Handshake _serialPortFlowControl;
        private bool _serialUseRTS = true;		// true - use serial port RTS to set PTT
        private bool _serialUseDTR = true;			// true - use serial port DTR to set PTT
        private bool _serialPinActiveLow = true;	// true - active when CTS and DSR are low and so on.
        private bool _serialUsePins = false;		// Enables/Disables RTS and DTR valid only for COM ports	
        /// <summary>
        /// Kept as state so that InitSerial reapplies it to every port it creates; it replaces the
        /// baud rate and stop bits that came from the constructor.
        /// </summary>
        private bool _serialWinkeyer = false;	// true - the port runs at the Winkeyer's 1200 baud, 2 stop bits
        /// <summary>
        /// InitSerial applies this after the Winkeyer settings, so when both are set the cable's
        /// speed and stop bits win.
        /// </summary>
        private Flex.Smoothlake.FlexLib.UsbPassthroughCable _serialPassthroughCable;	// the cable whose speed and stop bits the port runs at

        //-------------------------- 
        // TCP Port Members
        private TcpListener _tcpListener;
        /// <summary>
        /// Only one accept is outstanding at a time, and a new one is queued only after an accept
        /// fails or a client's read loop ends. Replies and Close therefore address entry 0.
        /// </summary>
        private List<TCPPortCommClient> _tcpClientList;
        private ushort _tcpPortNumber;
        private bool _tcpClosing;	// true indicates TCP layer is being shut down
        //--------------------------
        // UDP Port Members
        private UdpClient _udpClient;
        private ushort _udpPortNumber;

        private const int MAX_UDP_PACKET_SIZE = (16 * 1024);	// 16K

        #endregion

        #region Constructor

        public PortCommunication(PortCommunicationType port_comm_type, SerialPortType serial_port_type, string com_port)
        {
            // The backing fields are set directly and the notifications raised by hand, because
            // these properties have no setters.
            this._portCommType = port_comm_type;
            this.RaisePropertyChanged("PortCommType");

            this._serialPortType = serial_port_type;
            this.RaisePropertyChanged("SerialPortType");


            if (serial_port_type == SerialPortType.FlexVSP)	// see our COM port?
            {
                // yes, set ourself up

                this._serverSerialPortName = com_port;
                this.RaisePropertyChanged("ServerSerialPortName");

                // Opens the port at once with the default settings; for any other port type
                // nothing is opened in this constructor.
                this.InitSerial();
            }
            else	// no, answer on the COM port and send to another
            {
                // Only the name is stored here: no port is opened and Disabled stays false.
                this._existingSerialPortName = com_port;
                this.RaisePropertyChanged("ExistingSerialPortName");
            }
        }
        /// <summary>
        /// The three-argument constructor runs first, so a FlexVSP port is already open before the
        /// client name is stored. The client name is only exposed through ClientSerialPortName and
        /// is not opened by this class.
        /// </summary>
        public PortCommunication(PortCommunicationType port_comm_type, SerialPortType serial_port_type, string server_com_port, string client_com_port)
            : this(port_comm_type, serial_port_type, server_com_port)
        {
            this._clientSerialPortName = client_com_port;
            this.RaisePropertyChanged("ClientSerialPortName");
        }

        /// <summary>
        /// The chained constructor runs first, so for FlexVSP a port is already open with default
        /// settings; the InitSerial call at the end closes it through SerialClose and opens a
        /// replacement built from these arguments. For other port types that call is the first
        /// open, on the existing port name.
        /// </summary>
        public PortCommunication(PortCommunicationType port_comm_type, SerialPortType serial_port_type, string com_port,
    int baudrate, int databits, Parity parity, StopBits stopbits, Handshake flowcontrol)
    : this(port_comm_type, serial_port_type, com_port)
        {
            this._serialPortBaudRate = baudrate;
            this._serialPortDataBits = databits;
            this._serialPortParity = parity;
            this._serialPortStopBits = stopbits;
            this._serialPortFlowControl = flowcontrol;
            this.InitSerial();
        }

        /// <summary>
        /// This constructor leaves the serial fields at their defaults. A Serial type passed here
        /// matches neither case, so only the type is recorded.
        /// </summary>
        public PortCommunication(PortCommunicationType type, ushort port_number)
        {
            this._portCommType = type;
            this.RaisePropertyChanged("PortCommType");

            switch (type)
            {
                case PortCommunicationType.TCP:
                    this._tcpPortNumber = port_number;
                    this.RaisePropertyChanged("TCPPortNumber");

                    this.InitTCP();
                    break;

                case PortCommunicationType.UDP:
                    this._udpPortNumber = port_number;
                    this.RaisePropertyChanged("UDPPortNumber");

                    this.InitUDP();
                    break;
            }
        }

        #endregion

        #region Public Properties

        public PortCommunicationType PortCommType
        {
            get { return this._portCommType; }
        }

        /// <summary>
        /// Read on every receive. On serial and TCP, ByteBuffer raises PortDataBufferReceived and
        /// String raises PortDataReceived. The UDP path ignores this setting and always raises the
        /// string event.
        /// </summary>
        public DataMode DataMode { get; set; }

        #endregion

        #region Port Communication Interface Implementation

        public delegate void PortDataReceivedEventHandler(string port_data);
        public event PortDataReceivedEventHandler PortDataReceived;
        /// <summary>
        /// Called from the receive and pin callbacks, so handlers run on whichever thread delivered
        /// the data; with no subscriber the text is dropped.
        /// </summary>
        private void OnPortDataReceived(string port_data)
        {
            if (this.PortDataReceived != null)
                PortDataReceived(port_data);
        }

        public delegate void PortDataBufferReceivedEventHandler(byte[] data_buffer);
        public event PortDataBufferReceivedEventHandler PortDataBufferReceived;
        /// <summary>
        /// With no subscriber the received bytes are dropped.
        /// </summary>
        private void OnPortDataBufferReceived(byte[] data_buffer)
        {
            if (this.PortDataBufferReceived != null)
                PortDataBufferReceived(data_buffer);
        }

        /// <summary>
        /// There is no UDP case, so a reply on a UDP instance does nothing. Serial sends the string
        /// through the port, and TCP sends it as ASCII bytes.
        /// </summary>
        public void Reply(string reply)
        {
            switch (this._portCommType)
            {
                case PortCommunicationType.Serial:
                    this.SerialReply(reply);
                    break;

                case PortCommunicationType.TCP:
                    this.TCPReply(reply);
                    break;
            }
        }

        /// <summary>
        /// Same dispatch as Reply; the whole buffer is written unchanged.
        /// </summary>
        public void ReplyBuffer(byte[] buffer)
        {
            switch (this._portCommType)
            {
                case PortCommunicationType.Serial:
                    this.SerialReplyBuffer(buffer);
                    break;

                case PortCommunicationType.TCP:
                    this.TCPReplyBuffer(buffer);
                    break;
            }
        }

        /// <summary>
        /// Close leaves Disabled as it was. A later Retry therefore returns true at once unless an
        /// earlier failure had set it.
        /// </summary>
        public void Close()
        {
            switch (this._portCommType)
            {
                case PortCommunicationType.Serial:
                    this.SerialClose();
                    break;

                case PortCommunicationType.TCP:
                    this.TCPClose();
                    break;

                case PortCommunicationType.UDP:
                    this.UDPClose();
                    break;
            }
        }

        public bool Disabled
        {
            get { return this._disabled; }
            set
            {
                // The equality check stops repeated failures from raising duplicate notifications.
                if (this._disabled != value)
                {
                    this._disabled = value;
                    this.RaisePropertyChanged("Disabled");
                }
            }
        }

        /// <summary>
        /// Returns true at once when not disabled, without checking that a channel is actually
        /// open. Otherwise it reruns the matching Init, which sets Disabled from the outcome, and
        /// returns !Disabled. UDP passes false so the port-in-use dialog is not shown again.
        /// </summary>
        public bool Retry()
        {
            if (this._disabled == false) return true;	//already enabled
            switch (_portCommType)
            {
                case PortCommunicationType.Serial:
                    InitSerial();
                    break;

                case PortCommunicationType.TCP:
                    InitTCP();
                    break;

                case PortCommunicationType.UDP:
                    InitUDP(false);
                    break;
            }

            return !this._disabled;
        }

        /// <summary>
        /// The flag is recorded before the current port is adjusted, so InitSerial also applies
        /// Winkeyer timing to any replacement port. TCP and UDP instances ignore the call.
        /// </summary>
        public void SetupWinkeyer()
        {
            if (this._portCommType == PortCommunicationType.Serial)
            {
                this._serialWinkeyer = true;
                this.SetupWinkeyerSerial();
            }
        }

        /// <summary>
        /// Same pattern as SetupWinkeyer: the cable is stored for future ports and then applied to
        /// the current one. TCP and UDP instances ignore the call.
        /// </summary>
        public void SetupPassthrough(Flex.Smoothlake.FlexLib.UsbPassthroughCable cable)
        {
            if (this._portCommType == PortCommunicationType.Serial)
            {
                this._serialPassthroughCable = cable;
                this.SetupPassthroughSerial(cable);
            }
        }

        #endregion

        #region Serial Communication Members
        //==========================================
        // Serial Member Variables
        //------------------------------------------

        public string ServerSerialPortName
        {
            get { return this._serverSerialPortName; }
        }

        public string ClientSerialPortName
        {
            get { return this._clientSerialPortName; }
        }
        public string ExistingSerialPortName
        {
            get { return this._existingSerialPortName; }
        }

        public string ClientSerialProcessName
        {
            get { return this._clientSerialProcessName; }
            set
            {
                if (this._clientSerialProcessName != value)
                {
                    this._clientSerialProcessName = value;
                    this.RaisePropertyChanged("ClientSerialProcessName");
                }
            }
        }

        public SerialPortType SerialPortType
        {
            get { return _serialPortType; }
        }

        public int SerialPortBaudRate
        {
            get { return _serialPortBaudRate; }
        }



        public int SerialPortDataBits
        {
            get { return this._serialPortDataBits; }
        }

        public Parity SerialPortParity
        {
            get { return this._serialPortParity; }
        }

        public StopBits SerialPortStopBits
        {
            get { return this._serialPortStopBits; }
        }

        public Handshake SerialPortFlowControl
        {
            get { return this._serialPortFlowControl; }
        }

        /// <summary>
        /// Builds a new SerialPort from the stored settings. Under lock_obj it then closes any
        /// previous port, applies the remembered pin, Winkeyer and passthrough settings while the
        /// new port is still closed, and opens it.
        /// </summary>
        private void InitSerial()
        {
            // pick the serial port
            string sport_name;
            if (this._serialPortType == SerialPortType.FlexVSP)	// see our COM port?
            {
                sport_name = this._serverSerialPortName;				// yes, set ourself up
            }
            else
            {
                sport_name = this._existingSerialPortName;			// no, answer on the COM port
            }

            SerialPort sport = new SerialPort(sport_name);

            // set the port settings
            sport.BaudRate = this._serialPortBaudRate;
            sport.DataBits = this._serialPortDataBits;
            sport.Parity = this._serialPortParity;
            sport.StopBits = this._serialPortStopBits;
            sport.Handshake = this._serialPortFlowControl;

            sport.ReadTimeout = 5000;	// short enough to see if any pending packets are waiting
            sport.WriteTimeout = 500;

            sport.ReceivedBytesThreshold = 1;	// min size packet to send

            // and open it up
            lock (lock_obj)
            {
                // SerialClose takes lock_obj again, which is allowed because C# locks are
                // reentrant on the same thread. Closing first releases the old handle so the same
                // COM name can be opened again.
                if (this._serverSerialPort != null)
                    this.SerialClose();

                this._serverSerialPort = sport;

                // a port opened again by Retry is set up as the first one was
                if (this._serialUsePins)
                    this.SerialSetupPins(true);
                // The new port is not open yet, so these helpers skip their close-and-reopen step
                // and only set the values.
                if (this._serialWinkeyer)
                    this.SetupWinkeyerSerial();
                if (this._serialPassthroughCable != null)
                    this.SetupPassthroughSerial(this._serialPassthroughCable);

                try
                {
                    // A failure, such as a missing port name or a port held by another process,
                    // leaves no port and marks the channel disabled.
                    this._serverSerialPort.Open();
                }
                catch (Exception)
                {
                    this._serverSerialPort = null;

                    this.Disabled = true;
                }

                // wait for port data and connect our events
                if (this._serverSerialPort != null)
                {
                    // The handler is attached only after a successful open; SerialClose detaches
                    // it before closing.
                    this._serverSerialPort.DataReceived += new SerialDataReceivedEventHandler(_serverSerialPort_DataReceived);
                    this.Disabled = false;
                }
            }
        }

        /// <summary>
        /// Winkeyer timing is 1200 baud with two stop bits. An open port is closed around the
        /// change and reopened, while a closed port only has its properties set.
        /// </summary>
        private void SetupWinkeyerSerial()
        {
            SerialPort port = _serverSerialPort;
            if (port is null) return;

            var open = port.IsOpen;
            if (open)
                port.Close();

            port.BaudRate = 1200;
            port.StopBits = StopBits.Two;

            if (open)
                port.Open();
        }
        /// <summary>
        /// Speed comes from the cable through SerialSpeedToInt. The cable's stop bits map One to
        /// StopBits.One and any other value to StopBits.Two.
        /// </summary>
        private void SetupPassthroughSerial(Flex.Smoothlake.FlexLib.UsbPassthroughCable cable)
        {
            SerialPort port = _serverSerialPort;
            if (port is null) return;

            var open = port.IsOpen;
            if (open)
                port.Close();

            port.BaudRate = cable.SerialSpeedToInt(cable.Speed);
            port.StopBits = cable.StopBits == Flex.Smoothlake.FlexLib.SerialStopBits.One ? StopBits.One : StopBits.Two;

            if (open)
                port.Open();
        }

        /// <summary>
        /// Detaches both handlers, clears _serialUsePins and closes the port, all under lock_obj.
        /// Removing a handler that was never added, such as PinChanged while pins were off, has no
        /// effect.
        /// </summary>
        private void SerialClose()
        {
            lock (lock_obj)
            {
                if (this._serverSerialPort != null)
                {
                    this._serverSerialPort.DataReceived -= new SerialDataReceivedEventHandler(_serverSerialPort_DataReceived);
                    this._serverSerialPort.PinChanged -= new SerialPinChangedEventHandler(_serialPort_PinChanged);

                }

                this._serialUsePins = false;

                if (this._serverSerialPort != null)
                {
                    this._serverSerialPort.Close();
                    this._serverSerialPort = null;
                }
            }
        }

        /// <summary>
        /// Runs on the SerialPort's event thread each time at least one byte arrives. ReadExisting
        /// returns only what is buffered, so one command can arrive split over several events.
        /// ByteBuffer mode sizes its array to BytesToRead at that moment.
        /// </summary>
        private void _serverSerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort port = this._serverSerialPort;

            // Because the field is copied into a local first, a concurrent SerialClose that nulls
            // it cannot cause a null dereference between this check and the read.
            if (port is null || port.IsOpen == false)
                return;

            switch (this.DataMode)
            {
                case DataMode.String:
                    string port_data = port.ReadExisting();

                    this.OnPortDataReceived(port_data);
                    break;

                case DataMode.ByteBuffer:
                    int size = port.BytesToRead;
                    byte[] buffer = new byte[size];

                    port.Read(buffer, 0, size);
                    this.OnPortDataBufferReceived(buffer);
                    break;
            }
        }


        /// <summary>
        /// Drops the reply when no port is open. Otherwise Write encodes with the port's Encoding,
        /// ASCII by default, and throws TimeoutException to the caller if it cannot finish within
        /// the 500 ms WriteTimeout.
        /// </summary>
        private void SerialReply(string reply)
        {
            SerialPort port = this._serverSerialPort;
            if (port is null || port.IsOpen == false)
                return;

            // send it
            port.Write(reply);
        }

        private void SerialReplyBuffer(byte[] buffer)
        {
            SerialPort port = this._serverSerialPort;
            if (port is null || port.IsOpen == false)
                return;


            // send it
            port.Write(buffer, 0, buffer.Length);
        }

        //==========================================
        // Serial PTT Variables

        /// <summary>
        /// Enables/Disables RTS and DTR valid only for COM ports.
        /// <note> Set to true to set PTT </note>
        /// </summary>
        public bool SerialUsePins
        {
            get { return this._serialUsePins; }
            // Raises no property-changed notification. It switches DTR, RTS and the PinChanged
            // subscription on the current port; with no port yet, the value is kept and InitSerial
            // applies it to the next one.
            set
            {
                if (this._serialUsePins != value)
                {
                    this._serialUsePins = value;

                    this.SerialSetupPins(this._serialUsePins);
                }
            }
        }
        /// <summary>
        /// Enabling asserts DTR and RTS and subscribes to PinChanged, so CTS and DSR changes
        /// produce PTT reports; disabling drops both lines and unsubscribes.
        /// </summary>
        private void SerialSetupPins(bool enabled)
        {
            SerialPort port = this._serverSerialPort;
            if (port is null)
                return;

            port.DtrEnable = enabled;
            port.RtsEnable = enabled;
            if (enabled)
            {
                port.PinChanged += new SerialPinChangedEventHandler(_serialPort_PinChanged);
            }
            else
            {
                port.PinChanged -= new SerialPinChangedEventHandler(_serialPort_PinChanged);

            }
        }

        /// <summary>
        /// true - use serial port RTS to set PTT
        /// </summary>
        public bool SerialUseRTS
        {
            get { return this._serialUseRTS; }
            set
            {
                if (this._serialUseRTS != value)
                {
                    this._serialUseRTS = value;
                    this.RaisePropertyChanged("SerialUseRTS");
                }
            }
        }

        /// <summary>
        /// true - use serial port DTR to set PTT
        /// </summary>
        public bool SerialUseDTR
        {
            get { return this._serialUseDTR; }
            set
            {
                if (this._serialUseDTR != value)
                {
                    this._serialUseDTR = value;
                    this.RaisePropertyChanged("SerialUseDTR");
                }
            }
        }

        public bool SerialPinActiveLow
        {
            get { return this._serialPinActiveLow; }
            set
            {
                if (this._serialPinActiveLow != value)
                {
                    this._serialPinActiveLow = value;
                    this.RaisePropertyChanged("SerialPinActiveLow");
                }
            }
        }


        /// <summary>
        /// Only CTS and DSR changes matter; ring, break and other pin events are ignored.
        /// </summary>
        private void _serialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            var pin_change = e.EventType;

            switch (pin_change)
            {
                case SerialPinChange.CtsChanged:
                case SerialPinChange.DsrChanged:
                    this.UpdateMox();
                    break;
            }
        }

        /// <summary>
        /// Reads the current CTS and DSR levels, passes them as the rts and dtr inputs of
        /// CalculatePTTState, and reports the result as text on PortDataReceived whatever the
        /// DataMode. For example, true gives Convert.ToByte(true) = 1, so the text is "TX1;", and
        /// false gives "TX0;".
        /// </summary>
        private void UpdateMox()
        {
            SerialPort port = this._serverSerialPort;
            if (port is null)
                return;

            bool rts_holding = port.CtsHolding;
            bool dsr_holding = port.DsrHolding;
            bool ptt_state = this.CalculatePTTState(rts_holding, dsr_holding);

            this.OnPortDataReceived("TX" + Convert.ToByte(ptt_state).ToString() + ";");
        }

        /// <summary>
        /// SerialPinActiveLow true means a true (holding) input means PTT on; false inverts each
        /// input. When both pins are used the results are OR-ed; with neither pin the result stays
        /// false. For example, both pins with SerialPinActiveLow false, rts = true and dtr = false
        /// give !true || !false = true.
        /// </summary>
        internal bool CalculatePTTState(bool rts, bool dtr)
        {
            bool _ptt_state = false; // default to PTT down (receive mode)

            // no pins selected?
            if (this._serialUseRTS == false && this._serialUseDTR == false)
                _ptt_state = false;

            // use RTS pin only
            else if (this._serialUseRTS == true && this._serialUseDTR == false)
            {
                if (this._serialPinActiveLow == false)
                    _ptt_state = !rts;
                else
                    _ptt_state = rts;
            }

            // use DTR pin only
            else if (this._serialUseRTS == false && this._serialUseDTR == true)
            {
                if (this._serialPinActiveLow == false)
                    _ptt_state = !dtr;
                else
                    _ptt_state = dtr;
            }

            // use both pins - "or" their values
            else if (this._serialUseRTS == true && this._serialUseDTR == true)
            {
                if (this._serialPinActiveLow == false)
                    _ptt_state = (!rts || !dtr);
                else
                    _ptt_state = (rts || dtr);
            }

            return _ptt_state;
        }
        #endregion

        #region TCP Communication Members
        //==========================================
        // TCP Member Variables
        private class TCPPortCommClient
        {
            /// <summary>
            /// Per-connection state passed as the AsyncState of each BeginRead, so the callback
            /// gets the client, stream and buffer without a lookup. Each read delivers at most 1024
            /// bytes, so a longer send arrives over several callbacks.
            /// </summary>
            public TcpClient TcpClient;
            public NetworkStream Stream;
            public byte[] Buffer = new byte[1024];

            public TCPPortCommClient(TcpClient tcp_client)
            {
                this.TcpClient = tcp_client;
                this.Stream = tcp_client.GetStream();
            }
        }
        //------------------------------------------

        public ushort TCPPortNumber
        {
            get { return this._tcpPortNumber; }
        }

        /// <summary>
        /// Replaces the client list and listens on every local interface at _tcpPortNumber. Start
        /// throws if the port is taken, which disables the channel; on success a single
        /// asynchronous accept is queued.
        /// </summary>
        private void InitTCP()
        {
            this._tcpClientList = new List<TCPPortCommClient>();

            // bind to the specified port on any interface
            this._tcpListener = new TcpListener(IPAddress.Any, this._tcpPortNumber);

            try
            {
                // make it happen
                this._tcpListener.Start();
            }
            catch (Exception)
            {
                this._tcpListener = null;

                this.Disabled = true;
            }


            // now wait for a client
            if (this._tcpListener != null)
            {
                this._tcpListener.BeginAcceptTcpClient(new AsyncCallback(this.AcceptTcpClientCallback), null);

                this.Disabled = false;
            }
        }

        /// <summary>
        /// Setting _tcpClosing stops the callbacks from re-arming. Closing the first client makes
        /// its pending read fail and run the cleanup in TCPReadCallback, and stopping the listener
        /// ends the pending accept with an exception.
        /// </summary>
        private void TCPClose()
        {
            if (this._tcpClientList.Count > 0)
            {
                this._tcpClosing = true;
                this._tcpClientList[0].TcpClient.Close();
            }

            if (this._tcpListener != null)
            {
                this._tcpClosing = true;
                this._tcpListener.Stop();
            }
        }

        /// <summary>
        /// EndAcceptTcpClient throws once the listener has been stopped, which ends the accept
        /// chain without queuing another.
        /// </summary>
        private void AcceptTcpClientCallback(IAsyncResult ar)
        {	// new client connection

            // wait for the actual client connection to complete
            TcpClient tcp_client = null;
            try
            {
                tcp_client = this._tcpListener.EndAcceptTcpClient(ar);
            }
                catch (Exception)	// closed the TCP Server most likly
            {
                if (tcp_client != null)
                    tcp_client.Close();
                return;
            }

			// any read or write in progress on the clients should go ahead and fail now
			if (this._tcpClosing == true)
            {
                // A connection that completes during shutdown is closed at once and no further
                // accept is queued.
                tcp_client?.Close();

                return;
            }

            try
            {
                // queue up the first client read operation
                TCPPortCommClient client = new TCPPortCommClient(tcp_client);
                // No new accept is queued on this success path; the next connection is accepted
                // only after this client's read loop ends in TCPReadCallback.
                this._tcpClientList.Add(client);

                // using the individual clients read buffer as the state for our read opertaion
                client.Stream.BeginRead(client.Buffer, 0, client.Buffer.Length,
                    new AsyncCallback(this.TCPReadCallback), client);
            }
            catch (Exception)	// not done handling the client yet?
            {
				// shutdown the TCP Client
				try
                {
                    if (tcp_client != null)
                        tcp_client.Close();
                    tcp_client = null;
                }
                catch (Exception)
                {
                }

                // Listen for more clients?
                if (this._tcpClosing == false)
                    this._tcpListener.BeginAcceptTcpClient(new AsyncCallback(this.AcceptTcpClientCallback), null);
                else
                    this._tcpListener.Stop();
            }
        }

        /// <summary>
        /// One step of a client's read loop. A read that returns data raises the event and queues
        /// the next read into the same buffer. A zero-byte read (the peer closed), an exception or
        /// shutdown falls through: the client is removed and closed, and a new accept is queued
        /// unless closing.
        /// </summary>
        private void TCPReadCallback(IAsyncResult ar)
        {	// client connection data ready
            TCPPortCommClient cli_state = ar.AsyncState as TCPPortCommClient;

            TcpClient tcp_client = null;

            if (cli_state != null)
            {
                tcp_client = cli_state.TcpClient;
                byte[] data_buffer = cli_state.Buffer;
                NetworkStream stream = cli_state.Stream;

                if (tcp_client != null)
                {
                    // read the data
                    int recv = 0;
                    bool read_ok = true;
                    try
                    {
                        recv = stream.EndRead(ar);
                    }
                    catch (Exception)
                    {
                        read_ok = false;
                    }

                    if (read_ok && this._tcpClosing == false && recv > 0)
                    {
                        if (this.DataMode == DataMode.ByteBuffer)
                        {
                            // The range expression copies the first recv bytes into a new array,
                            // so handlers keep their data after the next read overwrites the
                            // shared buffer. For example, recv = 5 gives a 5-byte array out of the
                            // 1024-byte buffer.
                            this.OnPortDataBufferReceived(data_buffer[..recv]);
                        }
                        else
                        {
                            // ASCII decoding turns any byte above 127 into '?'.
                            string port_data = Encoding.ASCII.GetString(data_buffer, 0, recv);
                            this.OnPortDataReceived(port_data);
                        }

                        try
                        {
                            stream.BeginRead(data_buffer, 0, data_buffer.Length,
                                new AsyncCallback(this.TCPReadCallback), cli_state);
                            // Returning here keeps the client; only a failed re-arm falls through
                            // to the cleanup below.
                            return;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // Removed by reference, so Reply stops writing to this connection.
            if (cli_state != null)
                this._tcpClientList.Remove(cli_state);

            // end this client connection
            if (tcp_client != null)
                tcp_client.Close();

            tcp_client = null;

            // wait for more incomming commands?
            if (this._tcpClosing == false)
                this._tcpListener.BeginAcceptTcpClient(new AsyncCallback(this.AcceptTcpClientCallback), null);
            else
            {
                this._tcpListener.Stop();
            }
        }

        /// <summary>
        /// Sends the reply as ASCII to the first connected client only, synchronously on the
        /// caller's thread. With no client it returns, and a write exception is discarded, so the
        /// caller gets no sign that the reply was lost.
        /// </summary>
        private void TCPReply(string reply)
        {
            if (this._tcpClientList == null)
                return;

            if (this._tcpClientList.Count == 0)
                return;

            TcpClient tcp_client = this._tcpClientList[0].TcpClient;

            byte[] buffer = Encoding.ASCII.GetBytes(reply);
            try
            {
                tcp_client.GetStream().Write(buffer, 0, buffer.Length);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same as TCPReply, but the bytes are sent unchanged.
        /// </summary>
        private void TCPReplyBuffer(byte[] buffer)
        {
            if (this._tcpClientList == null)
                return;

            if (this._tcpClientList.Count == 0)
                return;

            TcpClient tcp_client = this._tcpClientList[0].TcpClient;
            try
            {
                tcp_client.GetStream().Write(buffer, 0, buffer.Length);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region UDP Communication Members
        //==========================================
        // UDP Member Variables
        //------------------------------------------

        public ushort UDPPortNumber
        {
            get { return this._udpPortNumber; }
        }

        /// <summary>
        /// Binds a new UdpClient to _udpPortNumber on every interface. A SocketException, such as
        /// the port already being bound, shows the in-use dialog when report_in_use is true.
        /// StartUdpReceive runs either way, and with no client it keeps Disabled true.
        /// </summary>
        private void InitUDP(bool report_in_use = true)
        {
            // bind to the specified port on any interface
            try
            {
                this._udpClient = new UdpClient();
                this._udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, this._udpPortNumber));
                this.Disabled = false;
            }
            catch (SocketException)
            {
                if (report_in_use)
                    this.ReportUDPPortInUse();

                this._udpClient = null;
                this.Disabled = true;
            }


            this.StartUdpReceive();
        }

        /// <summary>
        /// Shows an error message box through the application's dialog service, with the port
        /// number in the text.
        /// </summary>
        private void ReportUDPPortInUse()
        {
            string message = "The N1MMSpot UDP Port selected (" + _udpPortNumber.ToString() + ") is already in use.  " +
                "Please close the application using this port or change the port number by editing the Port.";
            SmartSDR.Applications.App.Me.DialogService.ShowMessageBox(
                message,
                "N1MMSpot Port: Port In Use Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error,
                System.Windows.MessageBoxResult.OK);
        }

        /// <summary>
        /// Queues one asynchronous receive with the client as AsyncState. UdpDataReceived calls
        /// this again after each datagram, which forms a loop that stops at the first error.
        /// </summary>
        private void StartUdpReceive()
        {
            if (this._udpClient == null)
            {
                this.Disabled = true;
                return;
            }

            try
            {
                // setup to receive UDP data
                this._udpClient.BeginReceive(new AsyncCallback(this.UdpDataReceived), this._udpClient);
            }
            catch (Exception)
            {
                this._udpClient = null;

                this.Disabled = true;
            }
        }

        private void UdpDataReceived(IAsyncResult ar)
        {
            // Taking the client from AsyncState rather than the field completes the receive on the
            // socket it was started on, even if _udpClient has since been cleared.
            UdpClient udp_client = ar.AsyncState as UdpClient;
            if (udp_client == null)
            {
                this.Disabled = true;
                return;
            }

            try
            {
                // Get the UDP data
                IPEndPoint ip_end = new IPEndPoint(System.Net.IPAddress.Any, 0);

                // Each EndReceive returns exactly one datagram; ip_end receives the sender's
                // address but is not used further.
                byte[] buffer = udp_client.EndReceive(ar, ref ip_end);
                string data_string = Encoding.ASCII.GetString(buffer, 0, buffer.Length);

                this.OnPortDataReceived(data_string);

                // The receive is re-armed only after the handler returns, so datagrams are handled
                // one at a time.
                this.StartUdpReceive();
            }
            catch (Exception)
            {
                // Any failure ends the loop and marks the channel disabled, including EndReceive
                // throwing after UDPClose disposed the client.
                this._udpClient = null;

                this.Disabled = true;
            }
        }

        private void UDPClose()
        {
            if (this._udpClient != null)
            {
                // Closing makes the pending receive complete with an exception in UdpDataReceived.
                this._udpClient.Close();
                this._udpClient = null;
            }
        }

        #endregion
    }
}
