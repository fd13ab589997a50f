using CatWPF.ViewModels;
using Flex.Smoothlake.FlexLib;
using Flex.Util;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Xml.Serialization;

namespace CatWPF.Ports
{
    /// <summary>
    /// This class implement commands for a PTT foot switch
    /// </summary>
    public class PTTPort : PortBase, IPort, IDisposable
    {
        /// <summary>
        /// Holds received text with no closing ';' yet.
        /// </summary>
        private StringBuilder _dataBuffer = new StringBuilder();

        #region Constructor

        /// <summary>
        /// Subscribes to port data and slice list changes; Dispose removes both.
        /// </summary>
        public PTTPort(string slice_index, IPortCommunication port_comm, IMainViewModel mainViewModel, ILog logger, string name = "")
            : base(mainViewModel, logger, name)
        {
            SliceIndex = slice_index;

            //capture event handlers for port communication
            _portComm = port_comm;
            if (_portComm != null)
            {
                _portComm.PortDataReceived += _portComm_PortDataReceived;
            }

            _mainViewModel.SliceViewModelListChanged += MainViewModel_SliceViewModelListChanged;
        }

        /// <summary>
        /// Detects when a change in slice occurs to update the new slice.
        /// </summary>
        private void MainViewModel_SliceViewModelListChanged()
        {
            // Looks up the slice again by its index whenever the slice list changes.
            SliceViewModel = _mainViewModel.GetSliceViewModelByIndex(SliceIndex);
        }

        public void Dispose()
        {
            if (_mainViewModel != null)
            {
                _mainViewModel.SliceViewModelListChanged -= MainViewModel_SliceViewModelListChanged;
            }

            if (_portComm != null)
            {
                _portComm.PortDataReceived -= _portComm_PortDataReceived;
            }
        }

        #endregion IDisposable

        #region Properties

        public override IPortCommunication PortComm
        {
            get => _portComm;
            set
            {
                if (_portComm != null)
                {
                    _portComm.PortDataReceived -= _portComm_PortDataReceived;
                }

                base.PortComm = value;

                if (_portComm != null)
                {
                    _portComm.PortDataReceived += _portComm_PortDataReceived;
                }
            }
        }

        #endregion Properties

        /// <summary>
        /// This method handles receiving the COM port data from the radio.
        /// </summary>
        /// <param name="port_data"></param>
        private void _portComm_PortDataReceived(string port_data)
        {
            // The lock keeps the buffer from being changed by two receive events at once.
            lock (_lockObj)
            {
                OnDataReceived(port_data);

                port_data = port_data.Replace("\r", "");
                port_data = port_data.Replace("\n", "");
                _dataBuffer.Append(port_data);

                // iterate over the message received
                var cmds = TokenizeBuffer(_dataBuffer);
                foreach (var cmd in cmds)
                {
                    CommandQueue.Instance.AddItem(new CommandQueueItem(this, cmd));
                }
            }
        }

        /// <summary>
        /// Tokenize the commands from the CAT-message
        /// based on a received termination character (;).
        /// </summary>
        /// <param name="buffer"></param>
        private List<string> TokenizeBuffer(StringBuilder buffer)
        {
            // Example: "TX1;;TX0;TX" gives "TX1" and "TX0". The empty command is skipped, and "TX"
            // stays buffered.
            List<string> commands = new List<string>();
            string buffer_str = buffer.ToString();

            do
            {
                int termination_index = buffer_str.IndexOf(";");

                // no termination character found
                if (termination_index < 0)
                    break;

                if (termination_index > 0)
                {
                    //copy the good part
                    string command = buffer_str.Substring(0, termination_index);
                    commands.Add(command);
                }

                //delete the good part and the termination character from the buffer
                buffer_str = buffer_str.Remove(0, termination_index + 1);
                buffer.Remove(0, termination_index + 1);

            } while (true);

            return commands;
        }

        #region TCP/IP

        public void ProcessCommand(string command)
        {
            private_ProcessCommand(command);
        }

        #endregion

        #region Test

        public string TestCommand(string command)
        {
            // This port never replies, so there is nothing to return.
            private_ProcessCommand(command);

            return null;
        }
        #endregion

        private void private_ProcessCommand(string command)
        {
            // Upper-casing accepts "tx1" as well.
            command = command.ToUpper();

            if (command.Length < 2)
                return;

            //TX command
            if (command.Substring(0, 2) == "TX")
                Parse_TX(command);
        }

        #region Command parser

        /// <summary>
        /// TX command
        ///
        /// TX0 turns transmit off, TX1 turns transmit on
        /// </summary>
        /// <param name="command"></param>
        private void Parse_TX(string command)
        {
            if (_mainViewModel == null || _mainViewModel.RadioViewModel == null)
                return;

            // Matching is exact, so "TX" and "TX2" do nothing.
            switch (command)
            {
                case "TX0":
                    _mainViewModel.RadioViewModel.Mox = false;
                    break;

                case "TX1":
                    //Turn on transmit slice
                    if (_sliceViewModel != null && AutoSwitchTXSlice)
                        _sliceViewModel.IsTransmitSlice = true;

                    _mainViewModel.RadioViewModel.Mox = true;
                    break;
            }
        }

        #endregion
    }
}
