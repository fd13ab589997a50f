/*
 * Declares the contract for a port that carries a communication channel, up to two slice bindings
 * (each as an index string plus a view model), an optional passthrough cable serial and behaviour
 * flags. Input strings go through ProcessCommand or TestCommand, and received data and sent
 * replies are announced as string events.
 */
using CatWPF.ViewModels;
using System.ComponentModel;

namespace CatWPF.Ports
{
    public delegate void DataReceivedEventHandler(string data);

    public delegate void ReplySentEventHandler(string reply);

    public interface IPort
    {
        #region Member Variables
        IPortCommunication PortComm { get; set; }
        /// <summary>
        /// Slice indices are held as strings rather than numbers; SliceIndex2 and SliceViewModel2
        /// form the second binding.
        /// </summary>
        string SliceIndex { get; set; }
        string SliceIndex2 { get; set; }
        SliceViewModel SliceViewModel { get; set; }
        SliceViewModel SliceViewModel2 { get; set; }
        string PassthroughCableSerial { get; set; }
        bool Disabled { get; set; }
        bool AutoSwitchTXSlice { get; set; }
        bool AutoRemoveSplitSlice { get; set; }
        int LifetimeSeconds { get; set; }
        string Name { get; set; }
        #endregion

        #region Public Methods
        void ProcessCommand(string input);

        string TestCommand(string input);

        void Close();

        #endregion

        #region Events
        event DataReceivedEventHandler DataReceived;
        event ReplySentEventHandler ReplySent;
        event PropertyChangedEventHandler? PropertyChanged;
        #endregion
    }
}
