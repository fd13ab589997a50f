using System.ComponentModel;
using System.IO.Ports;

namespace CatWPF.Ports
{
    public enum PortCommunicationType
    {
        None,
        Serial,
        TCP,
        UDP
    }

    public enum SerialPortType
    {
        None,
        Existing,
        FlexVSP
    }

    public enum DataMode
    {
        String,
        ByteBuffer
    }

    public interface IPortCommunication
    {
        #region Specification

        PortCommunicationType PortCommType { get; }
        SerialPortType SerialPortType { get; }
        /// <summary>
        /// Settable, unlike PortCommType and SerialPortType, so the mode can change on an existing
        /// channel without recreating it.
        /// </summary>
        DataMode DataMode { get; set; }

        #endregion

        #region Common Functions

        void Reply(string reply);
        void ReplyBuffer(byte[] buffer);
        void Close();
        bool Disabled { get; set; }
        bool Retry();
        void SetupWinkeyer();
        void SetupPassthrough(Flex.Smoothlake.FlexLib.UsbPassthroughCable cable);
        /// <summary>
        /// Both event delegate types are nested inside the PortCommunication class rather than
        /// declared in this namespace.
        /// </summary>
        event PortCommunication.PortDataReceivedEventHandler PortDataReceived;
        event PortCommunication.PortDataBufferReceivedEventHandler PortDataBufferReceived;
        event PropertyChangedEventHandler? PropertyChanged;
        #endregion

        #region Serial Port Properties

        string ClientSerialPortName { get; }
        string ClientSerialProcessName { get; set; }
        string ServerSerialPortName { get; }
        string ExistingSerialPortName { get; }
        bool SerialUsePins { get; set; }
        bool SerialUseRTS { get; set; }
        bool SerialUseDTR { get; set; }
        bool SerialPinActiveLow { get; set; }

        #endregion

        #region TCP Port properties

        /// <summary>
        /// ushort limits both port numbers to 0–65535.
        /// </summary>
        ushort TCPPortNumber { get; }

        #endregion

        #region UDP Port properties

        ushort UDPPortNumber { get; }

        #endregion

        #region Properties used to share serial port settings

        int SerialPortBaudRate { get; }
        int SerialPortDataBits { get; }
        Parity SerialPortParity { get; }
        StopBits SerialPortStopBits { get; }
        Handshake SerialPortFlowControl { get; }

        #endregion
    }
}
