using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using System.ComponentModel;
using System.IO.Ports;
using CatWPF.Ports;
using SmartSDR.ViewModels;

namespace CatWPF.ViewModels
{
    /// <summary>
    /// Main view model contract covering slice bookkeeping, virtual serial pairs, and creation of
    /// port links and ports.
    /// </summary>
    public interface IMainViewModel
    {
        #region Member Properties
        /// <summary>
        /// Sorted collections, so bound lists show port names in order without extra sorting.
        /// </summary>
        SortedObservableCollection<string> ExistingSerialPorts { get; }
        SortedObservableCollection<string> AvailableSerialPorts { get; }
        RadioListViewModel RadioListViewModel { get; set; }
        RadioViewModel RadioViewModel { get; set; }
        #endregion

        #region Public Methods
        void AddSlice(Slice slc);
        void AddSliceViewModel(SliceViewModel svm);
        bool ContainsSlice(Slice slc);
        string CreateSlice(SliceViewModel clone_svm);
        SliceViewModel GetSliceViewModelByIndex(string index);
        SliceViewModel GetSliceViewModelBySlice(Slice slc);
        UsbPassthroughCable GetUsbPassthroughCableBySerial(string serial);
        int GetSliceViewModelCount();
        void RemoveSlice(Slice slc);
        void RemoveSliceViewModel(SliceViewModel svm);
        #endregion

        #region Events
        /// <summary>
        /// These delegate types are declared on the concrete MainViewModel class, so this interface
        /// depends on that class.
        /// </summary>
        event MainViewModel.SliceViewModelListChangedEventHandler SliceViewModelListChanged;
        event MainViewModel.UsbPassthroughCableListChangedEventHandler UsbPassthroughCableListChanged;
        /// <summary>
        /// This event is null while nothing is subscribed, so raisers must check it before
        /// invoking.
        /// </summary>
        event PropertyChangedEventHandler? PropertyChanged;
        #endregion

        #region Serial, Virtual Port Functions

        /// <summary>
        /// Add a virtual serial port pair
        /// </summary>
        /// <param name="port1_name"></param>
        /// <param name="port2_name"></param>
        /// <returns></returns>
        bool AddVSPPair(string port1_name, string port2_name);

        /// <summary>
        /// Remove a virtual serial port pair.
        /// </summary>
        /// <param name="port1_name"></param>
        /// <param name="port2_name"></param>
        /// <returns></returns>
        bool RemoveVSPPair(string port1_name, string port2_name);

        /// <summary>
        /// Get the process name that is using the specified port.
        /// </summary>
        /// <param name="port_name"></param>
        /// <returns></returns>
        string GetVSPPortProcess(string port_name);

        /// <summary>
        /// With the defaults this is 9600 baud, 8 data bits, no parity, one stop bit and no
        /// handshake, the usual 9600 8N1 setting.
        /// </summary>
        PortCommunication CreateSerialPortComm(SerialPortType serial_port_type, string server_com_port,
            int baudrate = 9600, int databits = 8, Parity parity = Parity.None, StopBits stopbits = StopBits.One, Handshake flowcontrol = Handshake.None);
        #endregion

        #region Port Communication Creation Routines
        /// <summary>
        /// tcp_port is a ushort, so only 0 to 65535 can be passed, and the same holds for udp_port.
        /// </summary>
        PortCommunication CreateTCPPortComm(ushort tcp_port);
        PortCommunication CreateUDPPortComm(ushort udp_port);
        #endregion

        #region Port Creation Routines

        /// <summary>
        /// Create a CAT port.
        /// </summary>
        /// <param name="port_comm"></param>
        /// <param name="slice_index"></param>
        /// <param name="auto_switch_tx_slice"></param>
        /// <param name="auto_remove_split_slice"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        bool AddCATPort(PortCommunication port_comm, string slice_index,
            bool auto_switch_tx_slice, bool auto_remove_split_slice, string name = "");

        /// <summary>
        /// Create an OTRSP port.
        /// </summary>
        /// <param name="port_comm"></param>
        /// <param name="slice_index1"></param>
        /// <param name="slice_index2"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        bool AddOTRSPPort(PortCommunication port_comm, string slice_index1, string slice_index2, string name = "");

        /// <summary>
        /// Create a PTT port.
        /// </summary>
        /// <param name="port_comm"></param>
        /// <param name="slice_index"></param>
        /// <param name="use_rts"></param>
        /// <param name="use_dtr"></param>
        /// <param name="active_low"></param>
        /// <param name="auto_switch_tx_slice"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        bool AddPTTPort(PortCommunication port_comm, string slice_index, bool use_rts, bool use_dtr, bool active_low, bool auto_switch_tx_slice, string name = "");

        /// <summary>
        /// Create a winkeyer port.
        /// </summary>
        /// <param name="port_comm"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        bool AddWinkeyerPort(PortCommunication port_comm, string name = "");

        /// <summary>
        /// Create an N1MM spot port.
        /// </summary>
        bool AddN1MMSpotPort(PortCommunication port_comm, int lifetimeSeconds, string name = "");

        /// <summary>
        /// Create a passthrough port.
        /// </summary>
        bool AddPassthroughPort(PortCommunication port_comm, string usb_cable_serial, string name = "");
        #endregion
    }
}
