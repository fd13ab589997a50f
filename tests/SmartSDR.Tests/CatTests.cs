/*
 * Drives CAT's port classes through CatMainViewModel, a small IMainViewModel that owns one Radio,
 * keeps a SliceViewModel for each slice by following the radio's events, records every port it
 * builds, and passes virtual serial pairs to an FTVirtualSerialPortAPI. Each test makes its own
 * view model and slices, then adds a port in one of three ways: through AddPort's PortSettings
 * path, through an Add*Port method, or by constructing it. It then talks to the port over loopback
 * TCP or UDP on numbers FreePort found unused, through CATPort.TestCommand, or through a pseudo
 * terminal opened with libc calls, which ties those tests to a POSIX libc. Most tests close their
 * ports at the end so the sockets and lines are released.
 */
extern alias cat;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using cat::CatWPF;
using cat::CatWPF.Ports;
using cat::CatWPF.ViewModels;
using cat::CatWPF.VSP;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using Xunit;

namespace SmartSDR.Tests;

// CAT's MainViewModel as the ports see it (the real one builds WPF port view models, and its RadioViewModel
// needs WPF): the slices of one radio, and ports made as its Add*Port methods make them
class CatMainViewModel : IMainViewModel
{
    /// <summary>
    /// A single logger shared by every port this view model builds.
    /// </summary>
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("CatTests");
    /// <summary>
    /// Holds one SliceViewModel per radio slice. The SliceAdded and SliceRemoved handlers below
    /// keep it in step, and the lookups by letter or by slice take the same lock.
    /// </summary>
    private readonly List<SliceViewModel> _svms = new();
    public readonly Radio Radio = new();
    /// <summary>
    /// Holds every port built by Add, in the order it was added. AddPort returns the last entry,
    /// and tests index into the list by that order.
    /// </summary>
    public readonly List<IPort> Ports = new();
    /// <summary>
    /// Holds passthrough cables keyed by serial number. A later cable with the same serial replaces
    /// the earlier one.
    /// </summary>
    public readonly Dictionary<string, UsbPassthroughCable> Cables = new();
    /// <summary>
    /// The virtual serial pair driver. CreateSerialPortComm reads pair names from it for FlexVSP
    /// ports, and AddVSPPair and RemoveVSPPair pass through to it.
    /// </summary>
    public readonly IVirtualSerialPortAPI Vsp = new FTVirtualSerialPortAPI();

    public CatMainViewModel()
    {
        // Init runs before any handler is attached, so the driver is ready before any pair is made
        // or looked up.
        Vsp.Init();
        // The view model is added before listeners are told, so a SliceViewModelListChanged
        // handler can already find the new slice by letter.
        Radio.SliceAdded += s => { lock (_svms) _svms.Add(new SliceViewModel(s)); SliceViewModelListChanged?.Invoke(); };
        Radio.SliceRemoved += s => { lock (_svms) _svms.RemoveAll(v => v.Slice == s); SliceViewModelListChanged?.Invoke(); };
        // Only passthrough cables are stored, but CablesChanged fires for every cable added.
        Radio.UsbCableAdded += c => { if (c is UsbPassthroughCable pt) Cables[pt.SerialNumber] = pt; CablesChanged(); };
    }

    /// <summary>
    /// Asks the radio for a slice on a new Panadapter and returns the view model that the
    /// SliceAdded handler made for it. The result is null if no SliceAdded has arrived for that
    /// slice by the time RequestSlice returns.
    /// </summary>
    public SliceViewModel NewSlice(double mhz, string mode) => GetSliceViewModelBySlice(Radio.RequestSlice(new Panadapter(), mode, mhz));
    public void CablesChanged() => UsbPassthroughCableListChanged?.Invoke();

    public SortedObservableCollection<string> ExistingSerialPorts { get; } = new();
    public SortedObservableCollection<string> AvailableSerialPorts { get; } = new();
    public cat::SmartSDR.ViewModels.RadioListViewModel RadioListViewModel { get; set; }
    /// <summary>
    /// There is no RadioViewModel here: the getter always gives null and the setter drops the
    /// value.
    /// </summary>
    public RadioViewModel RadioViewModel { get => null; set { } }
    public event MainViewModel.SliceViewModelListChangedEventHandler SliceViewModelListChanged;
    public event MainViewModel.UsbPassthroughCableListChangedEventHandler UsbPassthroughCableListChanged;
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Slices arrive only through the radio's events, so these four do nothing, and ContainsSlice
    /// reports false for any slice.
    /// </summary>
    public void AddSlice(Slice slc) { }
    public void AddSliceViewModel(SliceViewModel svm) { }
    public bool ContainsSlice(Slice slc) => false;
    /// <summary>
    /// Clones the given slice on the radio, waiting for its answer, and returns the new slice's
    /// letter, or null when no slice comes back.
    /// </summary>
    public string CreateSlice(SliceViewModel clone_svm) => Radio.RequestCloneSliceBlocking(clone_svm.Slice)?.Letter;
    public SliceViewModel GetSliceViewModelByIndex(string index) { lock (_svms) return _svms.FirstOrDefault(v => v.Letter == index); }
    public SliceViewModel GetSliceViewModelBySlice(Slice slc) { lock (_svms) return _svms.FirstOrDefault(v => v.Slice == slc); }
    /// <summary>
    /// A null serial is looked up as the empty string, because Dictionary rejects null keys. An
    /// unknown serial gives null.
    /// </summary>
    public UsbPassthroughCable GetUsbPassthroughCableBySerial(string serial) => Cables.GetValueOrDefault(serial ?? "");
    /// <summary>
    /// This count is read without the lock that the other list accesses take.
    /// </summary>
    public int GetSliceViewModelCount() => _svms.Count;
    public void RemoveSlice(Slice slc) { }
    public void RemoveSliceViewModel(SliceViewModel svm) { }
    public bool AddVSPPair(string port1_name, string port2_name) => Vsp.CreatePair(port1_name, port2_name);
    public bool RemoveVSPPair(string port1_name, string port2_name) => Vsp.RemovePair(port1_name, port2_name);
    /// <summary>
    /// No process is ever reported as holding a virtual port.
    /// </summary>
    public string GetVSPPortProcess(string port_name) => "";
    /// <summary>
    /// A FlexVSP comm is built from the port name and its pair's name, taken from Vsp, and ignores
    /// the line settings. Any other serial comm takes those settings, which default to 9600 baud, 8
    /// data bits, no parity, one stop bit and no flow control.
    /// </summary>
    public PortCommunication CreateSerialPortComm(SerialPortType type, string port, int baudrate = 9600, int databits = 8, Parity parity = Parity.None,
        StopBits stopbits = StopBits.One, Handshake flowcontrol = Handshake.None) => type == SerialPortType.FlexVSP
        ? new(PortCommunicationType.Serial, type, port, Vsp.GetPairName(port)) : new(PortCommunicationType.Serial, type, port, baudrate, databits, parity, stopbits, flowcontrol);
    public PortCommunication CreateTCPPortComm(ushort tcp_port) => new(PortCommunicationType.TCP, tcp_port);
    public PortCommunication CreateUDPPortComm(ushort udp_port) => new(PortCommunicationType.UDP, udp_port);

    /// <summary>
    /// Records the port and reports success for every port.
    /// </summary>
    private bool Add(IPort port) { Ports.Add(port); return true; }
    public bool AddCATPort(PortCommunication c, string slice, bool auto_tx, bool auto_remove, string name = "") => Add(new CATPort(slice, c, this, Log, auto_tx, auto_remove, name));
    public bool AddOTRSPPort(PortCommunication c, string slice1, string slice2, string name = "") => Add(new OTRSPPort(slice1, slice2, c, this, Log, name));
    public bool AddWinkeyerPort(PortCommunication c, string name = "") => Add(new WinkeyerPort(c, this, Log, name));
    public bool AddN1MMSpotPort(PortCommunication c, int lifetime, string name = "") => Add(new N1MMSpotPort(c, this, Log, lifetime, name));
    public bool AddPassthroughPort(PortCommunication c, string serial, string name = "") => Add(new PassthroughPort(serial, c, this, Log, name));
    /// <summary>
    /// The pin choices are stored on the PortCommunication, not on the port. All four are set in
    /// one tuple before the port is built.
    /// </summary>
    public bool AddPTTPort(PortCommunication c, string slice, bool rts, bool dtr, bool active_low, bool auto_tx, string name = "")
    {
        (c.SerialUsePins, c.SerialUseRTS, c.SerialUseDTR, c.SerialPinActiveLow) = (true, rts, dtr, active_low);
        return Add(new PTTPort(slice, c, this, Log, name) { AutoSwitchTXSlice = auto_tx });
    }

    // A port added as the edit window adds it: TCP/UDP on a free port, serial on a COM port this machine lacks
    public IPort AddPort(string protocol, PortCommunicationType type, string slice = "A", string slice2 = "B", bool auto_remove = true)
    {
        // FreePort supplies both a TCP and a UDP number whatever the type, so the settings are
        // complete for any protocol. The assertion fails the test if PortManager refuses the
        // settings.
        Assert.True(PortManager.AddPortFromPortSettings(this, new PortSettings { Protocol = protocol, PortCommType = type, SerialPortType = SerialPortType.Existing,
            ExistingSerialPortName = "COM250", TCPPortNumber = CatTests.FreePort(SocketType.Stream), UDPPortNumber = CatTests.FreePort(SocketType.Dgram),
            SliceIndex = slice, SliceIndex2 = slice2, AutoSwitchTXSlice = true, AutoRemoveSplitSlice = auto_remove }, type == PortCommunicationType.Serial));
        // Ports only grows through Add, so the port PortManager just made is the last entry.
        return Ports.Last();
    }
}

public class CatTests
{
    /// <summary>
    /// Binds to loopback port 0 so the OS picks an unused number, reads it back, and frees it when
    /// the socket is disposed on return. ProtocolType.Unspecified lets Stream give TCP and Dgram
    /// give UDP.
    /// </summary>
    internal static ushort FreePort(SocketType type)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, ProtocolType.Unspecified);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return (ushort)((IPEndPoint)socket.LocalEndPoint).Port;
    }

    /// <summary>
    /// Connects to the port's own TCP number on loopback. The 5 s receive timeout makes a missing
    /// reply fail the test instead of hanging it.
    /// </summary>
    private static NetworkStream Connect(IPort port)
    {
        var client = new TcpClient { ReceiveTimeout = 5000 };
        client.Connect(IPAddress.Loopback, port.PortComm.TCPPortNumber);
        return client.GetStream();
    }

    /// <summary>
    /// Blocks until exactly reply_length bytes arrive, so the caller must know the reply's length.
    /// ReadExactly throws if the stream ends first. For example, "ID019;FA00014070000;" is 20
    /// characters, hence the 20 passed for it.
    /// </summary>
    private static string Exchange(NetworkStream stream, string send, int reply_length)
    {
        stream.Write(Encoding.ASCII.GetBytes(send));
        var reply = new byte[reply_length];
        stream.ReadExactly(reply);
        return Encoding.ASCII.GetString(reply);
    }

    // A pseudo terminal stands for a COM port: its line opens once unlocked, and its master end shows the line's
    // settings as the program on the other end sees them. It has no modem lines, so a PTT port's pins cannot be set on it.
    [DllImport("libc")] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    /// <summary>
    /// Returns a pointer to the slave device's path, which Marshal.PtrToStringAnsi reads as the
    /// serial port name.
    /// </summary>
    [DllImport("libc")] private static extern nint ptsname(int fd);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern int close(int fd);

    [Fact]
    public void CatPortAnswersAProgramOverTcp()
    {
        var vm = new CatMainViewModel();
        // The slice is at 14.070 MHz, which FA reports in hertz padded to eleven digits:
        // 00014070000.
        var a = vm.NewSlice(14.070, "USB");
        var port = vm.AddPort("CAT", PortCommunicationType.TCP);
        using var stream = Connect(port);

        // a command may come in pieces
        stream.Write(Encoding.ASCII.GetBytes("id;F"));
        // "id;F" followed by "A;" forms ID; and FA; only once joined, and both answers come back
        // in order in one 20-character read. The lowercase id is accepted too.
        Assert.Equal("ID019;FA00014070000;", Exchange(stream, "A;", 20));
        // The set gives no reply, so the 14 characters read answer the FA query that follows it,
        // which already shows 7.074 MHz.
        Assert.Equal("FA00007074000;", Exchange(stream, "FA00007074000;FA;", 14));
        Assert.Equal(7.074, a.Freq);
        port.Close();
    }

    [Fact]
    public void CatCommandsReadAndSetTheSlice()
    {
        var vm = new CatMainViewModel();
        var a = vm.NewSlice(3.5, "RTTY");
        // This port is built directly, with no comm or logger, on slice A with auto TX and
        // split-slice removal on. TestCommand takes a command without its ';' and returns the
        // reply text.
        var port = new CATPort("A", null, vm, null, true, true);

        Assert.Equal("MD6;", port.TestCommand("md"));   // RTTY reads as FSK
        // unknown and malformed commands are answered "?;"
        foreach (var malformed in new[] { "ZZ", "MD8", "MD12", "FA1407", "FA-0003500000", "FA0000350000X", "ID1", "AI4", "FT2" })
            Assert.Equal("?;", port.TestCommand(malformed));
        // A set answers with nothing, and the reversed CW code reaches the slice as plain CW.
        Assert.Equal("", port.TestCommand("MD7"));      // CW-R
        Assert.Equal("CW", a.DemodMode);
        // A mode set on the slice itself reads back through MD. AI starts at 0, AI1 sets it with
        // no reply, and the next AI reads 1.
        a.DemodMode = "FDV";
        Assert.Equal(("MD0;", "AI0;", "", "AI1;"), (port.TestCommand("MD"), port.TestCommand("AI"), port.TestCommand("AI1"), port.TestCommand("AI")));
        // A port tied to slice C, which this radio lacks, answers FA with an error.
        Assert.Equal("?;", new CATPort("C", null, vm, null, true, true).TestCommand("FA"));
    }

    [Fact]
    public void CatSplitUsesASecondSliceAndRemovesItUnlessSo2v()
    {
        var vm = new CatMainViewModel();
        var a = vm.NewSlice(14.025, "CW");
        var port = new CATPort("A", null, vm, null, true, true);

        // FB on its own only stores VFO B: no second slice exists yet, and FB reads back the
        // stored value.
        Assert.Equal(("", 1, "FB00014030000;"), (port.TestCommand("FB00014030000"), vm.Radio.SliceList.Count, port.TestCommand("FB")));
        // FT1 creates slice B at VFO B's frequency, in A's mode, and moves transmit from A to B.
        port.TestCommand("FT1");
        var b = vm.GetSliceViewModelByIndex("B");
        Assert.Equal((14.030, "CW", true, false), (b.Freq, b.DemodMode, b.IsTransmitSlice, a.IsTransmitSlice));
        // FR reads 0 while receive is still on A. FR1 then sets receive to VFO B with no reply,
        // which makes B the active slice.
        Assert.Equal(("FR0;", "FT1;", ""), (port.TestCommand("FR"), port.TestCommand("FT"), port.TestCommand("FR1")));
        Assert.Equal((false, true), (a.Active, b.Active));

        // Moving receive back to A leaves slice B in place. Only FT0 removes the split slice,
        // returns transmit to A, and keeps VFO B's frequency for FB.
        port.TestCommand("FR0");
        Assert.Equal(2, vm.Radio.SliceList.Count);
        port.TestCommand("FT0");
        Assert.Equal((1, true, "FB00014030000;"), (vm.Radio.SliceList.Count, a.IsTransmitSlice, port.TestCommand("FB")));

        port.AutoRemoveSplitSlice = false;   // SO2V: VFO B stays a receiver
        // With removal off, the slice made by FT1 outlives FT0, so two slices remain.
        port.TestCommand("FT1");
        port.TestCommand("FT0");
        Assert.Equal(2, vm.Radio.SliceList.Count);
    }

    [Fact]
    public void VspPortMakesItsPairAndRemovingThePortRemovesIt()
    {
        var vm = new CatMainViewModel();
        vm.AvailableSerialPorts.Add("COM7");
        vm.AvailableSerialPorts.Add("COM107");

        // COM107 is the server name and COM7 the client name. Both are listed as available first,
        // so that PortManager can pair them.
        Assert.True(PortManager.AddPortFromPortSettings(vm, new PortSettings { Protocol = "CAT", PortCommType = PortCommunicationType.Serial,
            SerialPortType = SerialPortType.FlexVSP, ServerSerialPortName = "COM107", ClientSerialPortName = "COM7", SliceIndex = "A" }, true));
        var port = vm.Ports.Single();
        // Looking the pair up from the client end gives the server end, and the port keeps COM7 as
        // its client name.
        Assert.Equal(("COM107", "COM7"), (vm.Vsp.GetPairName("COM7"), port.PortComm.ClientSerialPortName));

        port.PortComm = null;   // as MainViewModel.RemovePort takes the port down
        port.Close();
        // Close takes the pair down even though PortComm is already null.
        Assert.Null(vm.Vsp.GetPairName("COM7"));
    }

    [Fact]
    public void SerialPortWhoseFirstOpenFailedIsSetUpAgainOnRetry()
    {
        int master = posix_openpt(0x102);   // O_RDWR | O_NOCTTY
        // The slave is left locked for now, so the line built next cannot open and the comm starts
        // out Disabled.
        grantpt(master);
        // The slave's path serves as the serial port name.
        var comm = new CatMainViewModel().CreateSerialPortComm(SerialPortType.Existing, Marshal.PtrToStringAnsi(ptsname(master)));
        comm.SetupWinkeyer();   // as a Winkeyer port sets up its line (WinkeyerPort's constructor reaches RadioViewModel's WPF types)
        var received = new List<string>();
        comm.PortDataReceived += data => { lock (received) received.Add(data); };
        Assert.True(comm.Disabled);

        unlockpt(master);
        // Retry has to reopen the line and apply the Winkeyer settings again. The termios read
        // below shows those settings reached the line.
        Assert.True(comm.Retry());
        var termios = new byte[64];
        tcgetattr(master, termios);
        // c_cflag starts at byte 8 of Linux's termios, after the 32-bit c_iflag and c_oflag.
        uint cflag = BitConverter.ToUInt32(termios, 8);
        Assert.Equal((9u, 0x40u), (cflag & 0x100F, cflag & 0x40));   // B1200, CSTOPB: the Winkeyer's 1200 baud, 2 stop bits
        // Bytes written on the master end arrive on the line and come back through
        // PortDataReceived. They may arrive in more than one event, so the pieces are joined
        // before comparing.
        write(master, Encoding.ASCII.GetBytes("CQ"), 2);
        Assert.True(SpinWait.SpinUntil(() => { lock (received) return string.Concat(received) == "CQ"; }, 5000));
        // The comm is closed before the master, so the line is released while its pty still
        // exists.
        comm.Close();
        close(master);
    }

    [Fact]
    public void OtrspPortSwitchesReceiversOverTcp()
    {
        // OTRSP's receivers map onto the two slices made first, A at 7.0 MHz and B at 7.1 MHz.
        var vm = new CatMainViewModel();
        var (a, b) = (vm.NewSlice(7.0, "CW"), vm.NewSlice(7.1, "CW"));
        var port = vm.AddPort("OTRSP", PortCommunicationType.TCP);
        using var stream = Connect(port);

        // Commands end with a carriage return and may be lowercase. RX1S and rx2r give no reply,
        // so the three bytes read are the answer to the unknown XX alone.
        Assert.Equal("?XX", Exchange(stream, "RX1S\rrx2r\rXX\r", 3));
        Assert.Equal((false, false, 100, true, false, 0), (a.Active, a.Mute, a.AudioPan, b.Active, b.Mute, b.AudioPan));
        port.Close();
    }

    [Fact]
    public void N1mmSpotPortReceivesUdpAndRetriesItsPort()
    {
        // Made through AddPort, so the port listens on a UDP number FreePort found unused.
        var port = new CatMainViewModel().AddPort("N1MMSpot", PortCommunicationType.UDP);
        var received = new List<string>();
        port.DataReceived += data => { lock (received) received.Add(data); };

        // Closing the comm from under the port drives it to Disabled. Retry then reopens it on the
        // same UDP number, which the datagram below is sent to.
        port.PortComm.Close();
        Assert.True(SpinWait.SpinUntil(() => port.PortComm.Disabled, 5000));
        Assert.True(port.PortComm.Retry());
        using var sender = new UdpClient();
        // The datagram is sent whole. The port reports it with "UDP", its port number and
        // "[rcvd]:" in front of the text.
        sender.Send(Encoding.ASCII.GetBytes("<spot><dxcall>K1ABC</dxcall>"), new IPEndPoint(IPAddress.Loopback, port.PortComm.UDPPortNumber));
        Assert.True(SpinWait.SpinUntil(() => { lock (received) return received.Count == 1; }, 5000));
        Assert.Equal("UDP " + port.PortComm.UDPPortNumber + " [rcvd]: <spot><dxcall>K1ABC</dxcall>", received[0]);
        port.Close();
    }

    [Fact]
    public void PttPinsKeyByTheirPolarity()
    {
        // This is a serial PTT port on COM250. CalculatePTTState is checked below without the line
        // ever opening.
        var comm = (PortCommunication)new CatMainViewModel().AddPort("PTT", PortCommunicationType.Serial).PortComm;

        // active low (the UART's own sense): an asserted pin keys; active high: a released one; with both pins either keys
        (comm.SerialUseRTS, comm.SerialUseDTR, comm.SerialPinActiveLow) = (true, false, true);
        Assert.Equal((true, false), (comm.CalculatePTTState(true, false), comm.CalculatePTTState(false, true)));
        comm.SerialPinActiveLow = false;
        Assert.Equal((false, true), (comm.CalculatePTTState(true, false), comm.CalculatePTTState(false, true)));
        comm.SerialUseDTR = true;
        Assert.Equal((true, false), (comm.CalculatePTTState(true, false), comm.CalculatePTTState(true, true)));
    }

    [Fact]
    public void PassthroughPortRunsAtItsCablesSpeedAndStopBitsAndShowsItsState()
    {
        int master = posix_openpt(0x102);   // O_RDWR | O_NOCTTY
        grantpt(master);
        unlockpt(master);
        var vm = new CatMainViewModel();
        var cable = (UsbPassthroughCable)SdrJobTests.AttachedCables(vm.Radio, "USB Passthrough 1234 Keyer").Single();
        (cable.Speed, cable.StopBits) = (SerialSpeed.Baud19200, SerialStopBits.Two);
        var comm = vm.CreateSerialPortComm(SerialPortType.Existing, Marshal.PtrToStringAnsi(ptsname(master)));
        // Adding the port opens the already unlocked pty at the cable's settings.
        vm.AddPassthroughPort(comm, "1234");
        var changes = new List<string>();
        vm.Ports[0].PropertyChanged += (s, e) => changes.Add(e.PropertyName);
        var termios = new byte[64];
        // Re-reads termios on every call, so each check sees the line as it is now.
        uint Line() { tcgetattr(master, termios); return BitConverter.ToUInt32(termios, 8) & 0x104F; }   // CBAUD and CSTOPB
        Assert.Equal(0x4Eu, Line());   // B19200, 2 stop bits

        cable.Speed = SerialSpeed.Baud57600;
        Assert.Equal(0x1041u, Line());   // B57600, the port still open
        cable.Enabled = false;   // the port raises Disabled so that its view shows the cable's state
        // Exactly one notification, for Disabled, with no others.
        Assert.Equal(new[] { "Disabled" }, changes);
        comm.Close();
        close(master);
    }

    [Fact]
    public void PortManagerRestoresTheSavedPorts()
    {
        var vm = new CatMainViewModel();
        // Each protocol is added once, on slices C and D with split removal off. That way the
        // restored values differ from AddPort's defaults of A, B and removal on.
        foreach (var (protocol, type) in new[] { ("CAT", PortCommunicationType.TCP), ("OTRSP", PortCommunicationType.TCP),
            ("N1MMSpot", PortCommunicationType.UDP), ("PTT", PortCommunicationType.Serial), ("Passthrough", PortCommunicationType.Serial) })
            vm.AddPort(protocol, type, "C", "D", false).Name = protocol;
        (vm.Ports[2].LifetimeSeconds, vm.Ports[3].PortComm.SerialUseDTR, vm.Ports[4].PassthroughCableSerial) = (600, true, "1234");

        // Saves the ports as settings text, then closes the originals so the TCP and UDP numbers
        // in those settings can be bound again by the restored ports.
        string saved = PortManager.SerializePortSettingsList(vm.Ports.Select(PortManager.PortToSavedPortSettings).ToList());
        vm.Ports.ForEach(p => p.Close());
        var restored = new CatMainViewModel();
        PortManager.RestorePortsFromSettingsList(restored, PortManager.DeserializePortSettingsList(saved));

        // Saving the restored ports gives the same text, so nothing in the settings was lost or
        // changed on the way back.
        Assert.Equal(saved, PortManager.SerializePortSettingsList(restored.Ports.Select(PortManager.PortToSavedPortSettings).ToList()));
        // The restored ports have the same classes in the same order, which the indexed checks
        // below depend on.
        Assert.Equal(vm.Ports.Select(p => p.GetType()), restored.Ports.Select(p => p.GetType()));
        Assert.Equal(("C", "D", false, 600, true, "1234"), (restored.Ports[0].SliceIndex, restored.Ports[1].SliceIndex2, restored.Ports[0].AutoRemoveSplitSlice,
            restored.Ports[2].LifetimeSeconds, restored.Ports[3].PortComm.SerialUseDTR, restored.Ports[4].PassthroughCableSerial));
        restored.Ports.ForEach(p => p.Close());
    }
}
