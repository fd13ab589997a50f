/*
 * Converts the app's port view models to and from an XML string so that ports can be saved and
 * rebuilt later. Saving walks each view model under its lock, copies the port and its
 * communication settings into a PortSettings record, and serializes the list with XmlSerializer.
 * Restoring deserializes the list. For each record it builds a serial, TCP or UDP communication
 * object through the main view model, then calls the Add method that matches the saved protocol
 * name. That name is written on save and matched on restore, so the two sides must stay in step.
 */
using CatWPF.Ports;
using CatWPF.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Xml;
using System.Xml.Serialization;

namespace CatWPF
{
    public class PortManager
    {
        /// <summary>
        /// A null collection gives a null string, because both helpers pass null through.
        /// </summary>
        public static string PortsToString(ObservableCollection<PortViewModel> ports_to_save)
        {
            return SerializePortSettingsList(PortsToSettingsList(ports_to_save));
        }

        /// <summary>
        /// Restores are made with continue_with_port_comm_disabled set to true, so ports whose
        /// communication could not be opened are still added.
        /// </summary>
        public static void RestorePortsFromString(MainViewModel mainViewModel, string ports_str)
        {
            try
            {
                var list = DeserializePortSettingsList(ports_str);
                RestorePortsFromSettingsList(mainViewModel, list);
            }
            catch (Exception)
            {
                // Any failure here resets all application settings, not just the saved ports. A
                // null ports_str is one such case: deserialization returns null and the foreach
                // over it throws. Malformed XML is another.
                Properties.Settings.Default.Reset();
            }
        }

        public static List<PortSettings> PortsToSettingsList(ObservableCollection<PortViewModel> ports_to_save)
        {
            if (ports_to_save == null)
            {
                return null;
            }

            var ports_list = new List<PortSettings>();

            foreach (var port_vm in ports_to_save)
            {
                // The null checks and the copy in PortToSavedPortSettings run inside one lock on
                // the view model's lock object.
                lock (port_vm.PortLockObj)
                {
                    if (port_vm.Port is null || port_vm.Port.PortComm is null)
                    {
                        // Ports without a port or communication object are skipped. The result can
                        // be shorter than the input, and an empty collection gives an empty list
                        // rather than null.
                        continue;
                    }

                    var port_data = PortToSavedPortSettings(port_vm.Port);

                    ports_list.Add(port_data);
                }
            }

            return ports_list;
        }

        public static void RestorePortsFromSettingsList(IMainViewModel mainViewModel, List<PortSettings> saved_port_list)
        {
            foreach (var port_data in saved_port_list)
            {
                try
                {
                    // Each entry is tried on its own, so one bad record does not stop the rest.
                    // The bool result is ignored.
                    AddPortFromPortSettings(mainViewModel, port_data, true);
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// Takes a port object and converts it to a serializable object that can be saved and used later.
        /// </summary>
        /// <param name="port">The port to serialize.</param>
        /// <returns>A serialized version of the port.</returns>
        public static PortSettings PortToSavedPortSettings(IPort port)
        {
            if (port is null || port.PortComm is null)
            {
                return null;
            }

            var settings = new PortSettings();

            // The protocol is the runtime type name with every "Port" removed. For example, a type
            // named N1MMSpotPort gives "N1MMSpot", which the restore code compares exactly.
            settings.Protocol = port.GetType().UnderlyingSystemType.Name.Replace("Port", string.Empty);
            settings.SliceIndex = port.SliceIndex;
            settings.SliceIndex2 = port.SliceIndex2;
            settings.TCPPortNumber = port.PortComm.TCPPortNumber;
            settings.UDPPortNumber = port.PortComm.UDPPortNumber;
            settings.LifetimeSeconds = port.LifetimeSeconds;
            settings.Name = port.Name;
            settings.PortCommType = port.PortComm.PortCommType;
            settings.SerialPortType = port.PortComm.SerialPortType;

            // Only the port names that the serial type needs are stored. The other name fields
            // keep their defaults.
            if ((port.PortComm.PortCommType == PortCommunicationType.Serial) && (port.PortComm.SerialPortType == SerialPortType.Existing))
            {
                settings.ExistingSerialPortName = port.PortComm.ExistingSerialPortName;
            }
            else if ((port.PortComm.PortCommType == PortCommunicationType.Serial) && (port.PortComm.SerialPortType == SerialPortType.FlexVSP))
            {
                settings.ServerSerialPortName = port.PortComm.ServerSerialPortName;
                settings.ClientSerialPortName = port.PortComm.ClientSerialPortName;
            }

            // Line and serial framing settings are copied for every communication type, including
            // TCP and UDP.
            settings.SerialUseDTR = port.PortComm.SerialUseDTR;
            settings.SerialUseRTS = port.PortComm.SerialUseRTS;
            settings.SerialPinActiveLow = port.PortComm.SerialPinActiveLow;
            settings.AutoSwitchTXSlice = port.AutoSwitchTXSlice;
            settings.AutoRemoveSplitSlice = port.AutoRemoveSplitSlice;
            settings.PassthroughCableSerial = port.PassthroughCableSerial;
            settings.SerialPortBaudRate = port.PortComm.SerialPortBaudRate;
            settings.SerialPortDataBits = port.PortComm.SerialPortDataBits;
            settings.SerialPortParity = port.PortComm.SerialPortParity;
            settings.SerialPortStopBits = port.PortComm.SerialPortStopBits;
            settings.SerialPortFlowControl = port.PortComm.SerialPortFlowControl;

            return settings;
        }

        /// <summary>
        /// Creates a port and adds it to the viewmodel using a PortSettings object.
        /// </summary>
        public static bool AddPortFromPortSettings(IMainViewModel mainViewModel, PortSettings settings, bool continue_with_port_comm_disabled)
        {
            // A null view model or null settings adds nothing and reports false.
            if (mainViewModel is null || settings is null)
            {
                return false;
            }

            var Protocol = settings.Protocol;
            var SliceIndex = settings.SliceIndex;
            var SliceIndex2 = settings.SliceIndex2;
            var TCPPortNumber = settings.TCPPortNumber;
            var UDPPortNumber = settings.UDPPortNumber;
            var LifetimeSeconds = settings.LifetimeSeconds;
            var Name = settings.Name;
            var PortCommType = settings.PortCommType;
            var SerialPortType = settings.SerialPortType;
            // This local holds the saved server serial port name. The FlexVSP branch opens its
            // communication on that name and passes it as the second name to AddVSPPair.
            var ExistingSerialPortName = settings.ServerSerialPortName;
            var ClientSerialPortName = settings.ClientSerialPortName;
            var PassthroughCableSerial = settings.PassthroughCableSerial;
            var SerialUseDTR = settings.SerialUseDTR;
            var SerialUseRTS = settings.SerialUseRTS;
            var SerialPinActiveLow = settings.SerialPinActiveLow;
            var AutoSwitchTXSlice = settings.AutoSwitchTXSlice;
            var AutoRemoveSplitSlice = settings.AutoRemoveSplitSlice;

            // adds a port into the view model (UI). Returns True If successful, False otherwise
            bool successfully_added_port = false;

            if (settings.PortCommType == PortCommunicationType.Serial)
            {
                PortCommunication comm = null;
                // This stays the server name unless the Existing branch replaces it with the saved
                // existing port name.
                string serialPort = ExistingSerialPortName;

                // Only Existing ports use the saved baud rate, data bits, parity, stop bits and
                // flow control.
                if (settings.SerialPortType == SerialPortType.Existing)
                {
                    serialPort = settings.ExistingSerialPortName;
                    comm = mainViewModel.CreateSerialPortComm(settings.SerialPortType, serialPort, settings.SerialPortBaudRate,
                                                              settings.SerialPortDataBits, settings.SerialPortParity, settings.SerialPortStopBits, settings.SerialPortFlowControl);
                }
                else if (SerialPortType == SerialPortType.FlexVSP)
                {
                    // Only create the pair if both port names are still available
                    if (mainViewModel.AvailableSerialPorts != null && mainViewModel.AvailableSerialPorts.Contains(ExistingSerialPortName) &&
                    mainViewModel.AvailableSerialPorts.Contains(ClientSerialPortName))
                    {
                        mainViewModel.AddVSPPair(ClientSerialPortName, ExistingSerialPortName);
                    }

                    // FlexVSP communication is always created at 9600 baud, 8 data bits, no
                    // parity, one stop bit and no handshake, whatever values were saved. It is
                    // created even when the pair was not recreated. Any other serial type leaves
                    // comm null.
                    comm = mainViewModel.CreateSerialPortComm(settings.SerialPortType, ExistingSerialPortName, 9600, 8, Parity.None, StopBits.One, Handshake.None);
                }

                // This check runs only when the caller does not allow disabled communication.
                // Otherwise a null or disabled comm goes on to the Add methods.
                if (!continue_with_port_comm_disabled)
                {
                    if ((comm is null) || (comm.Disabled))
                    {
                        return false;
                    }
                }

                // Serial communication accepts five protocol names, matched case-sensitively. An
                // unknown name adds nothing and the method returns false.
                switch (Protocol)
                {
                    case "CAT":
                        successfully_added_port = mainViewModel.AddCATPort(comm, SliceIndex, AutoSwitchTXSlice, AutoRemoveSplitSlice, Name);
                        break;
                    case "OTRSP":
                        successfully_added_port = mainViewModel.AddOTRSPPort(comm, SliceIndex, SliceIndex2, Name);
                        break;
                    case "PTT":
                        successfully_added_port = mainViewModel.AddPTTPort(comm, SliceIndex, SerialUseRTS, SerialUseDTR, SerialPinActiveLow, AutoSwitchTXSlice, Name);
                        break;
                    case "Winkeyer":
                        successfully_added_port = mainViewModel.AddWinkeyerPort(comm, Name);
                        break;
                    case "Passthrough":
                        successfully_added_port = mainViewModel.AddPassthroughPort(comm, PassthroughCableSerial, Name);
                        break;
                    default:
                        break;
                }
            }
            else if (settings.PortCommType == PortCommunicationType.TCP)
            {
                // TCP communication is built only from the saved TCP port number.
                var comm = mainViewModel.CreateTCPPortComm(TCPPortNumber);

                if (!continue_with_port_comm_disabled)
                {
                    if ((comm is null) || (comm.Disabled))
                    {
                        return false;
                    }
                }

                // TCP supports only CAT, OTRSP and Winkeyer. PTT and Passthrough records on TCP
                // add nothing.
                switch (Protocol)
                {
                    case "CAT":
                        successfully_added_port = mainViewModel.AddCATPort(comm, SliceIndex, AutoSwitchTXSlice, AutoRemoveSplitSlice, Name);
                        break;
                    case "OTRSP":
                        successfully_added_port = mainViewModel.AddOTRSPPort(comm, SliceIndex, SliceIndex2, Name);
                        break;
                    case "Winkeyer":
                        successfully_added_port = mainViewModel.AddWinkeyerPort(comm, Name);
                        break;
                    default:
                        break;
                }
            }
            else if (settings.PortCommType == PortCommunicationType.UDP)
            {
                // UDP communication is built only from the saved UDP port number.
                var comm = mainViewModel.CreateUDPPortComm(UDPPortNumber);

                if (!continue_with_port_comm_disabled)
                {
                    if ((comm is null) || (comm.Disabled))
                    {
                        return false;
                    }
                }

                // N1MMSpot is the only protocol handled over UDP. It uses the saved lifetime in
                // seconds.
                if (Protocol == "N1MMSpot")
                {
                    successfully_added_port = mainViewModel.AddN1MMSpotPort(comm, LifetimeSeconds, Name);
                }
            }

            // This is true only if the matching Add method reported success. A communication type
            // outside serial, TCP and UDP returns false.
            return successfully_added_port;
        }

        public static string SerializePortSettingsList(List<PortSettings> list_to_serialize)
        {
            if (list_to_serialize is null)
            {
                return null;
            }

            // The element type is fixed to List<PortSettings>, so DeserializePortSettingsList must
            // use the same type to read the output back.
            XmlSerializer serializer = new XmlSerializer(typeof(List<PortSettings>));

            using (StringWriter textWriter = new StringWriter())
            {
                serializer.Serialize(textWriter, list_to_serialize);
                // The writer is read before disposal, so the whole XML document is returned.
                return textWriter.ToString();
            }
        }

        public static List<PortSettings> DeserializePortSettingsList(string xml_serialized_port_settings)
        {
            if (xml_serialized_port_settings is null)
            {
                return null;
            }

            XmlSerializer serializer = new XmlSerializer(typeof(List<PortSettings>));
            // This empty list is always replaced by the deserialized result.
            var result = new List<PortSettings>();
            using (XmlReader reader = XmlReader.Create(new StringReader(xml_serialized_port_settings)))
            {
                // XmlSerializer throws InvalidOperationException for malformed or empty XML. The
                // exception is not caught here, so it reaches the caller. RestorePortsFromString
                // then resets the settings.
                result = (List<PortSettings>)serializer.Deserialize(reader);
            }

            return result;
        }
    }
}
