/*
 * Lets a logging program drive two slices by text commands. Commands are split on CR, queued, then
 * uppercased and routed by their first two letters. RX commands set which slice is active, muted
 * and panned. TX commands choose which slice transmits. Both copy the transmitting slice's mute
 * and pan onto the radio's sidetone and monitor. The two slice view models are looked up from
 * letter indices, and they are looked up again whenever the main view model's slice list changes.
 * Accepted commands and queries give an empty reply, which is never sent. An unknown command gives
 * "?" followed by the command.
 */
using System;
using System.Collections.Generic;
using System.Text;

using log4net;

using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

using CatWPF.ViewModels;
using System.Web;

namespace CatWPF.Ports
{
    // OTRSP emulation - https://www.dxatlas.com/OtrCom3app/OtrSpecv2.asp

    public class OTRSPPort : PortBase, IPort, IDisposable
    {
        /// <summary>
        /// _portComm is stored before Init, because Init subscribes to it.
        /// </summary>
        public OTRSPPort(string slice_index1, string slice_index2, IPortCommunication port_comm,
            IMainViewModel mainViewModel, ILog logger, string name = "")
            : base(mainViewModel, logger, name)
        {
            _portComm = port_comm;

            Init(slice_index1, slice_index2);
        }

        /// <summary>
        /// SliceIndex takes only a single letter A–H. SliceIndex2 also takes null or empty, which
        /// clears it. Other values leave the index unchanged. _mainViewModel must be non-null here.
        /// </summary>
        private void Init(string slice_index1, string slice_index2)
        {
            SliceIndex = slice_index1;
            SliceIndex2 = slice_index2;

            if (_portComm != null)
            {
                _portComm.PortDataReceived += new PortCommunication.PortDataReceivedEventHandler(_portComm_PortDataReceived);
            }

            _mainViewModel.SliceViewModelListChanged += new MainViewModel.SliceViewModelListChangedEventHandler(MainViewModel_SliceViewModelListChanged);
        }

        /// <summary>
        /// Slices can be created or removed after the indices are set, so both view models are
        /// looked up again. Either can become null.
        /// </summary>
        private void MainViewModel_SliceViewModelListChanged()
        {
            SliceViewModel = _mainViewModel.GetSliceViewModelByIndex(SliceIndex);
            SliceViewModel2 = _mainViewModel.GetSliceViewModelByIndex(SliceIndex2);
        }

        public void Dispose()
        {
            if (_mainViewModel != null)
            {
                _mainViewModel.SliceViewModelListChanged -= new MainViewModel.SliceViewModelListChangedEventHandler(MainViewModel_SliceViewModelListChanged);
            }

            if (_portComm != null)
            {
                _portComm.PortDataReceived -= new PortCommunication.PortDataReceivedEventHandler(_portComm_PortDataReceived);
            }
        }

        /// <summary>
        /// Same order as in the base class: unsubscribe from the old connection, let the base swap
        /// and close it, then subscribe to the new one.
        /// </summary>
        public override IPortCommunication PortComm
        {
            get { return _portComm; }
            set
            {
                if (_portComm != null)
                {
                    _portComm.PortDataReceived -= new PortCommunication.PortDataReceivedEventHandler(_portComm_PortDataReceived);
                }

                base.PortComm = value;

                if (_portComm != null)
                {
                    _portComm.PortDataReceived += new PortCommunication.PortDataReceivedEventHandler(_portComm_PortDataReceived);
                }
            }
        }

        private StringBuilder _dataBuffer = new StringBuilder();

        /// <summary>
        /// Only LF is stripped. CR is kept because TokenizeBuffer uses it as the command
        /// terminator.
        /// </summary>
        private void _portComm_PortDataReceived(string port_data)
        {
            lock (_lockObj)
            {
                OnDataReceived(port_data);

                port_data = port_data.Replace("\n", "");

                _dataBuffer.Append(port_data);

                List<string> tokens = TokenizeBuffer(_dataBuffer);

                foreach (string token in tokens)
                {
                    CommandQueue.Instance.AddItem(new CommandQueueItem(this, token));
                }
            }
        }

        /// <summary>
        /// Example: "RX1\rTX2\rRX" gives "RX1" and "TX2", and "RX" stays buffered. An empty command
        /// between two CRs gives no token.
        /// </summary>
        private List<string> TokenizeBuffer(StringBuilder buffer)
        {
            List<string> tokens = new List<string>();

            string buffer_str = buffer.ToString();

            int pos = 0;

            do
            {
                pos = buffer_str.IndexOf("\r");

                if (pos < 0) // does not contain, break out
                {
                    break;
                }

                if (pos > 0)
                {
                    string token = buffer_str.Substring(0, pos); // exclude terminator char
                    tokens.Add(token);
                }

                buffer_str = buffer_str.Remove(0, pos + 1); // include terminator character
                buffer.Remove(0, pos + 1); // include terminator character
            } while (pos >= 0);

            return tokens;
        }

        /// <summary>
        /// ProcessCommand sends the reply, while TestCommand only returns it.
        /// </summary>
        public void ProcessCommand(string command)
        {
            string reply = private_ProcessCommand(command);

            Reply(reply);
        }

        public string TestCommand(string command)
        {
            return private_ProcessCommand(command);
        }

        /// <summary>
        /// Example: "?rx1" becomes "?RX1". The reply is first set to "??RX1", then the query flag
        /// is set and the command becomes "RX1". Parse_RX returns "" for a query, so nothing is
        /// sent. "AUX" stays "?AUX", and "R" returns "?R" from the length check.
        /// </summary>
        private string private_ProcessCommand(string command)
        {
            // command is converted to uppercase, so that both upper and lower case are supported

            command = command.ToUpper();

            // The reply is built before the '?' prefix is stripped, so for a query the error reply
            // keeps it.
            string reply = "?" + command; // to be overwritten, '?' used as an error indicator

            bool is_query = false;
            if (command.StartsWith('?'))
            {
                is_query = true;
                command = command.Substring(1);
            }

            // parse the overall command

            if (command.Length < 2)
            {
                return reply;
            }

            // Only the first two characters choose the parser, and each parser reads the rest from
            // index 2.
            switch (command.Substring(0, 2))
            {
                case "RX":
                    reply = Parse_RX(command, is_query);
                    break;
                case "TX":
                    reply = Parse_TX(command, is_query);
                    break;
                default:
                    break;
            }

            return reply;
        }

        /// <summary>
        /// An empty reply means nothing is written and nothing is logged.
        /// </summary>
        private void Reply(string reply)
        {
            if (reply == "")
            {
                return;
            }

            _portComm?.Reply(reply);

            OnReplySent(reply);
        }

        // parse the RX command

        private string Parse_RX(string command, bool is_query)
        {
            // Every path returns empty, including an unknown suffix, so RX commands never produce
            // a reply. Queries change nothing.
            string reply = "";

            if (!is_query)
            {
                // The suffix follows "RX". For example, "RX1S" gives "1S".
                switch (command.Substring(2))
                {
                    // Mono listening: the chosen slice is active, unmuted and centered (pan 50),
                    // and the other slice is muted.
                    case "1": // select RX1
                        {
                            if (_sliceViewModel != null)
                            {
                                _sliceViewModel.Active = true;
                                _sliceViewModel.Mute = false;
                                _sliceViewModel.AudioPan = 50;
                            }
                            if (_sliceViewModel2 != null)
                            {
                                _sliceViewModel2.Active = false;
                                _sliceViewModel2.Mute = true;
                            }
                        }
                        break;

                    case "2": // select RX2
                        {
                            if (_sliceViewModel != null)
                            {
                                _sliceViewModel.Active = false;
                                _sliceViewModel.Mute = true;
                            }
                            if (_sliceViewModel2 != null)
                            {
                                _sliceViewModel2.Active = true;
                                _sliceViewModel2.Mute = false;
                                _sliceViewModel2.AudioPan = 50;
                            }
                        }
                        break;

                    // Stereo: both slices stay unmuted, slice one is panned fully to 0 and slice
                    // two to 100, and only the active flag differs. The "R" forms below swap the
                    // pans.
                    case "1S": // select RX1 Stereo/Binaural
                        {
                            if (_sliceViewModel != null)
                            {
                                _sliceViewModel.Active = true;
                                _sliceViewModel.Mute = false;
                                _sliceViewModel.AudioPan = 0;
                            }
                            if (_sliceViewModel2 != null)
                            {
                                _sliceViewModel2.Active = false;
                                _sliceViewModel2.Mute = false;
                                _sliceViewModel2.AudioPan = 100;
                            }
                        }
                        break;

                    case "2S": // select RX2 Stereo/Binaural
                        {
                            if (_sliceViewModel != null)
                            {
                                _sliceViewModel.Active = false;
                                _sliceViewModel.Mute = false;
                                _sliceViewModel.AudioPan = 0;
                            }
                            if (_sliceViewModel2 != null)
                            {
                                _sliceViewModel2.Active = true;
                                _sliceViewModel2.Mute = false;
                                _sliceViewModel2.AudioPan = 100;
                            }
                        }
                        break;

                    case "1R": // select RX1 Reverse Stereo/Binaural
                        {
                            if (_sliceViewModel != null)
                            {
                                _sliceViewModel.Active = true;
                                _sliceViewModel.Mute = false;
                                _sliceViewModel.AudioPan = 100;
                            }
                            if (_sliceViewModel2 != null)
                            {
                                _sliceViewModel2.Active = false;
                                _sliceViewModel2.Mute = false;
                                _sliceViewModel2.AudioPan = 0;
                            }
                        }
                        break;

                    case "2R": // select RX2 Reverse Stereo/Binaural
                        {
                            if (_sliceViewModel != null)
                            {
                                _sliceViewModel.Active = false;
                                _sliceViewModel.Mute = false;
                                _sliceViewModel.AudioPan = 100;
                            }
                            if (_sliceViewModel2 != null)
                            {
                                _sliceViewModel2.Active = true;
                                _sliceViewModel2.Mute = false;
                                _sliceViewModel2.AudioPan = 0;
                            }
                        }
                        break;

                    default:
                        return reply; // invalid
                }

                // sidetone configuration

                if (_sliceViewModel != null && _sliceViewModel.IsTransmitSlice)
                {
                    // The sidetone follows whichever slice is already transmitting, using the mute
                    // and pan just set. Slice one is checked first.
                    UpdateSidetone(1);
                }
                else if (_sliceViewModel2 != null && _sliceViewModel2.IsTransmitSlice)
                {
                    UpdateSidetone(2);
                }
            }

            return reply;
        }

        // parse the TX command

        private string Parse_TX(string command, bool is_query)
        {
            // As with RX, all paths return empty and queries do nothing.
            string reply = "";

            if (!is_query)
            {
                switch (command.Substring(2))
                {
                    case "1": // select TX1
                        {
                            // Blocks until transmit is off, or until about one second passes,
                            // before moving transmit to another slice.
                            WaitForInterlockState(InterlockState.RECEIVE);
                            // The sidetone takes the requested slice's current mute and pan before
                            // the transmit flags change.
                            UpdateSidetone(1);
                            // The old transmitting slice is cleared before the new one is set.
                            if (_sliceViewModel2 != null)
                            {
                                _sliceViewModel2.IsTransmitSlice = false;
                            }
                            if (_sliceViewModel != null)
                            {
                                _sliceViewModel.IsTransmitSlice = true;
                            }
                        }
                        break;

                    case "2": // select TX2
                        {
                            WaitForInterlockState(InterlockState.RECEIVE);
                            UpdateSidetone(2);
                            if (_sliceViewModel != null)
                            {
                                _sliceViewModel.IsTransmitSlice = false;
                            }
                            if (_sliceViewModel2 != null)
                            {
                                _sliceViewModel2.IsTransmitSlice = true;
                            }
                        }
                        break;

                    default:
                        return reply; // invalid
                }
            }

            return reply;
        }

        /// <summary>
        /// Only 1 or 2 have an effect. The monitor is on when the slice is unmuted, and both the CW
        /// and SSB monitor pans take the slice pan (0–100).
        /// </summary>
        private void UpdateSidetone(int tx)
        {
            if (_mainViewModel == null || _mainViewModel.RadioViewModel == null)
            {
                return;
            }

            if (_sliceViewModel != null && tx == 1)
            {
                _mainViewModel.RadioViewModel.CWSidetone = !_sliceViewModel.Mute;
                _mainViewModel.RadioViewModel.TXMonitor = !_sliceViewModel.Mute;
                _mainViewModel.RadioViewModel.TXCWMonitorPan = _sliceViewModel.AudioPan;
                _mainViewModel.RadioViewModel.TXSBMonitorPan = _sliceViewModel.AudioPan;
            }
            else if (_sliceViewModel2 != null && tx == 2)
            {
                _mainViewModel.RadioViewModel.CWSidetone = !_sliceViewModel2.Mute;
                _mainViewModel.RadioViewModel.TXMonitor = !_sliceViewModel2.Mute;
                _mainViewModel.RadioViewModel.TXCWMonitorPan = _sliceViewModel2.AudioPan;
                _mainViewModel.RadioViewModel.TXSBMonitorPan = _sliceViewModel2.AudioPan;
            }
        }

        /// <summary>
        /// Polls Mox every 10 ms, up to 100 times (about one second). It returns as soon as Mox is
        /// false, or after the last try, and the caller goes on either way. The state argument is
        /// not consulted. This blocks the calling thread.
        /// </summary>
        private void WaitForInterlockState(InterlockState state)
        {
            if (_mainViewModel == null || _mainViewModel.RadioViewModel == null)
            {
                return;
            }

            for (int i = 0; i < 100; i++)
            {
                if (_mainViewModel.RadioViewModel.Mox == false)
                {
                    break;
                }

                System.Threading.Thread.Sleep(10);
            }
        }
    }
}
