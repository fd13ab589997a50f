using System;
using System.Text;
using CatWPF.ViewModels;
using log4net;

namespace CatWPF.Ports
{
    /// <summary>
    /// This class implements the Kenwood style CAT commands (terminated by ';')
    /// </summary>
    public class CATPort : PortBase, IPort, IDisposable
    {
        private StringBuilder _dataBuffer = new StringBuilder();

        #region Constructor

        public CATPort(string slice_index, IPortCommunication port_comm, IMainViewModel mainViewModel, ILog logger,
            bool auto_switch_tx_slice, bool auto_remove_split_slice, string name = "")
            : base(mainViewModel, logger, name)
        {
            SliceIndex = slice_index;
            AutoSwitchTXSlice = auto_switch_tx_slice;
            AutoRemoveSplitSlice = auto_remove_split_slice;

            _portComm = port_comm;
            if (_portComm != null)
            {
                _portComm.PortDataReceived += _portComm_PortDataReceived;
            }

            _mainViewModel.SliceViewModelListChanged += MainViewModel_SliceViewModelListChanged;
        }

        private void MainViewModel_SliceViewModelListChanged()
        {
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

        #endregion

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

        #endregion

        private void _portComm_PortDataReceived(string port_data)
        {
            lock (_lockObj)
            {
                OnDataReceived(port_data);

                port_data = port_data.Replace("\r", "");
                port_data = port_data.Replace("\n", "");
                _dataBuffer.Append(port_data);

                string buffer_str = _dataBuffer.ToString();
                int termination_index;
                while ((termination_index = buffer_str.IndexOf(';')) >= 0)
                {
                    if (termination_index > 0)
                    {
                        CommandQueue.Instance.AddItem(new CommandQueueItem(this, buffer_str.Substring(0, termination_index)));
                    }

                    buffer_str = buffer_str.Remove(0, termination_index + 1);
                    _dataBuffer.Remove(0, termination_index + 1);
                }
            }
        }

        public void ProcessCommand(string command)
        {
            Reply(private_ProcessCommand(command));
        }

        public string TestCommand(string command)
        {
            return private_ProcessCommand(command);
        }

        private void Reply(string reply)
        {
            if (reply == "")
            {
                return;
            }

            _portComm?.Reply(reply);

            OnReplySent(reply);
        }

        private string private_ProcessCommand(string command)
        {
            // a command that is not recognized is answered with the Kenwood error reply
            return "?;";
        }
    }
}
