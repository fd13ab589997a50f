/*
 * Kenwood-style CAT text from one port communication becomes commands that are answered against
 * one or two Slice view models. Incoming data is buffered and split at ';', and each command is
 * queued on CommandQueue with this port. ProcessCommand then dispatches on the first two letters
 * to a Parse_ method, which returns the answer; an empty answer means nothing is sent. The parsers
 * share the VFO flags, the stored VFO B frequency and the AI setting. Both Slice view models are
 * looked up again by letter whenever the main view model's Slice list changes, and their
 * PropertyChanged events drive the unasked IF answers.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using CatWPF.ViewModels;
using log4net;

namespace CatWPF.Ports
{
    /// <summary>
    /// This class implements the Kenwood style CAT commands (terminated by ';'), as a TS-2000 answers them.
    /// VFO A is the port's Slice, VFO B its second Slice: a copy of VFO A made when VFO B is first chosen to
    /// receive (FR1) or transmit (FT1) on, removed again once neither uses it unless the port is set to SO2V.
    /// </summary>
    public class CATPort : PortBase, IPort, IDisposable
    {
        /// <summary>
        /// Received text that is not yet closed by ';' stays here between PortDataReceived calls,
        /// so a command split across two reads is still queued whole once its terminator arrives.
        /// </summary>
        private StringBuilder _dataBuffer = new StringBuilder();

        // Kenwood mode digits: 1 LSB, 2 USB, 3 CW, 4 FM, 5 AM, 6 FSK, 7 CW-R, 9 FSK-R; DIGL and DIGU take the FSK digits
        private static readonly string[] _modes = { "", "LSB", "USB", "CW", "FM", "AM", "DIGL", "CW", "", "DIGU" };

        private bool _rxVfoB;           // receive on VFO B (FR1)
        private bool _txVfoB;           // transmit on VFO B (FT1)
        /// <summary>
        /// 0 means no VFO B frequency is stored, and FB reads then fall back to VFO A's frequency.
        /// It is filled by FB writes while no second Slice exists and by RemoveSplitSlice, and it
        /// is copied to a newly created split Slice.
        /// </summary>
        private double _vfoBFreq;       // VFO B frequency (MHz) kept while there is no second Slice
        private char _autoInfo = '0';   // AI: '0' off, else changes of frequency and mode are sent as IF

        #region Constructor

        /// <summary>
        /// Only the letters are stored here. MainViewModel_SliceViewModelListChanged turns them
        /// into view models each time the Slice view model list changes, and the setters move the
        /// PropertyChanged subscription.
        /// </summary>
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

        /// <summary>
        /// Both letters are looked up again on every list change, so a rebuilt or removed Slice
        /// view model is replaced by the current one or by null. An unknown letter gives null,
        /// which makes FA, FB, FR, FT, IF and MD answer ?;.
        /// </summary>
        private void MainViewModel_SliceViewModelListChanged()
        {
            SliceViewModel = _mainViewModel.GetSliceViewModelByIndex(SliceIndex);
            SliceViewModel2 = _mainViewModel.GetSliceViewModelByIndex(SliceIndex2);
        }

        /// <summary>
        /// Follow with null detaches the PropertyChanged handler from both Slices. The list and
        /// data handlers are then removed, so no event reaches a disposed port.
        /// </summary>
        public void Dispose()
        {
            Follow(_sliceViewModel, null);
            Follow(_sliceViewModel2, null);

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
            // The data handler is moved from the old communication to whatever _portComm holds
            // after the base setter runs, so a replaced communication no longer feeds this port's
            // buffer.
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

        public override SliceViewModel SliceViewModel
        {
            get => _sliceViewModel;
            // Follow runs before the base setter, while _sliceViewModel still holds the old Slice,
            // so the handler leaves the old one and joins the new one.
            set
            {
                Follow(_sliceViewModel, value);
                base.SliceViewModel = value;
            }
        }

        public override SliceViewModel SliceViewModel2
        {
            get => _sliceViewModel2;
            set
            {
                Follow(_sliceViewModel2, value);
                base.SliceViewModel2 = value;
            }
        }

        #endregion

        /// <summary>
        /// Equal old and new values, both null included, change nothing, which keeps the handler
        /// from being added twice to the same Slice.
        /// </summary>
        private void Follow(SliceViewModel old_svm, SliceViewModel new_svm)
        {
            if (old_svm == new_svm) return;

            if (old_svm != null) old_svm.PropertyChanged -= SliceViewModel_PropertyChanged;
            if (new_svm != null) new_svm.PropertyChanged += SliceViewModel_PropertyChanged;
        }

        private void SliceViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // With AI on, a change of frequency or mode on either followed Slice sends a full IF
            // answer unasked. Parse_IF always reports the receive VFO, whichever Slice changed.
            if (_autoInfo != '0' && (e.PropertyName == "Freq" || e.PropertyName == "DemodMode"))
            {
                Reply(Parse_IF(""));
            }
        }

        private void _portComm_PortDataReceived(string port_data)
        {
            // Runs under _lockObj, so reads that arrive together append to and split the buffer
            // one at a time. CR and LF are dropped and every piece before a ';' is queued for this
            // port; empty pieces from ';;' are skipped. Example: the buffer "FA;IF" queues FA and
            // keeps IF until its ';' arrives.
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

                    // The string copy and the StringBuilder are cut by the same count, so their
                    // indexes stay in step for the next search.
                    buffer_str = buffer_str.Remove(0, termination_index + 1);
                    _dataBuffer.Remove(0, termination_index + 1);
                }
            }
        }

        public void ProcessCommand(string command)
        {
            Reply(private_ProcessCommand(command));
        }

        /// <summary>
        /// Gives the answer without sending it or raising OnReplySent.
        /// </summary>
        public string TestCommand(string command)
        {
            return private_ProcessCommand(command);
        }

        private void Reply(string reply)
        {
            // An empty answer comes from a set command that takes no answer, so nothing is sent or
            // reported.
            if (reply == "")
            {
                return;
            }

            // With no communication the answer is not sent, but OnReplySent is still raised.
            _portComm?.Reply(reply);

            OnReplySent(reply);
        }

        private string private_ProcessCommand(string command)
        {
            // Commands match case-insensitively on their first two letters, and the rest is the
            // parameter, which is empty for a read. Example: "fa00007074000" becomes FA with
            // parameter 00007074000.
            command = command.ToUpper();

            // a command that is not recognized or not well formed is answered with the Kenwood error reply
            if (command.Length < 2)
            {
                return "?;";
            }

            string param = command.Substring(2);

            switch (command.Substring(0, 2))
            {
                case "ID":
                    return param == "" ? "ID019;" : "?;";
                case "AI":
                    return Parse_AI(param);
                case "FA":
                    return Parse_Freq("FA", param, false);
                case "FB":
                    return Parse_Freq("FB", param, true);
                case "FR":
                    return Parse_VFO("FR", param, true);
                case "FT":
                    return Parse_VFO("FT", param, false);
                case "IF":
                    return Parse_IF(param);
                case "MD":
                    return Parse_MD(param);
                case "TX":
                    return Parse_TX(param);
                case "RX":
                    return Parse_RX(param);
                default:
                    return "?;";
            }
        }

        #region Command parser

        /// <summary>
        /// FR1 only counts while a second Slice exists. If that Slice goes away, reads fall back to
        /// VFO A without _rxVfoB being cleared.
        /// </summary>
        private bool RxOnB
        {
            get { return _rxVfoB && _sliceViewModel2 != null; }
        }

        private bool TxOnB
        {
            get { return _txVfoB && _sliceViewModel2 != null; }
        }

        private SliceViewModel RxSliceViewModel
        {
            get { return RxOnB ? _sliceViewModel2 : _sliceViewModel; }
        }

        private static string FreqToString(double freq_mhz)
        {
            // Rounds MHz to whole Hz and pads to 11 digits: 7.074 gives 7074000, which is sent as
            // 00007074000.
            return ((long)Math.Round(freq_mhz * 1e6)).ToString("D11");
        }

        /// <summary>
        /// AI: Auto Information, AIn sets it (n 0..3, 0 is off), AI reads it
        /// </summary>
        private string Parse_AI(string param)
        {
            if (param == "")
            {
                return "AI" + _autoInfo + ";";
            }

            if (param.Length != 1 || param[0] < '0' || param[0] > '3')
            {
                return "?;";
            }

            // A valid set returns no answer and only decides whether
            // SliceViewModel_PropertyChanged sends IF.
            _autoInfo = param[0];
            return "";
        }

        /// <summary>
        /// FA/FB: VFO A/B frequency in Hz, 11 digits
        /// </summary>
        private string Parse_Freq(string cmd, string param, bool vfo_b)
        {
            // FA and FB both need VFO A, because FB falls back to it.
            if (_sliceViewModel == null)
            {
                return "?;";
            }

            SliceViewModel svm = vfo_b ? _sliceViewModel2 : _sliceViewModel;

            if (param == "")
            {
                // With no second Slice, FB reads the stored VFO B frequency, or VFO A's frequency
                // while none is stored (0).
                double freq = svm != null ? svm.Freq : (_vfoBFreq > 0 ? _vfoBFreq : _sliceViewModel.Freq);
                return cmd + FreqToString(freq) + ";";
            }

            // Exactly 11 digits are accepted, with no sign or spaces. FB00014074000 sets 14.074
            // MHz, while a 10-digit value answers ?;.
            if (param.Length != 11 || !long.TryParse(param, NumberStyles.None, CultureInfo.InvariantCulture, out long freq_hz))
            {
                return "?;";
            }

            if (svm != null)
            {
                svm.Freq = freq_hz / 1e6;
            }
            else
            {
                // With no second Slice, FB only stores the frequency, to be used when VFO B's
                // Slice is created.
                _vfoBFreq = freq_hz / 1e6;
            }

            return "";
        }

        /// <summary>
        /// FR: the receive VFO, FT: the transmit VFO (0 = A, 1 = B)
        /// </summary>
        private string Parse_VFO(string cmd, string param, bool rx)
        {
            if (_sliceViewModel == null)
            {
                return "?;";
            }

            if (param == "")
            {
                return cmd + ((rx ? RxOnB : TxOnB) ? "1;" : "0;");
            }

            if (param != "0" && param != "1")
            {
                return "?;";
            }

            bool vfo_b = param == "1";

            // Choosing B creates the split Slice if needed. When none can be made, the command
            // answers ?; and no state changes.
            if (vfo_b && GetSplitSliceViewModel() == null)
            {
                return "?;";
            }

            if (rx)
            {
                _rxVfoB = vfo_b;
                // The receive VFO's Slice is made active and the other one inactive.
                _sliceViewModel.Active = !vfo_b;
                if (_sliceViewModel2 != null)
                {
                    _sliceViewModel2.Active = vfo_b;
                }
            }
            else
            {
                _txVfoB = vfo_b;
                // When B was chosen, GetSplitSliceViewModel has just returned a second Slice that
                // is not null.
                if (AutoSwitchTXSlice)
                {
                    (vfo_b ? _sliceViewModel2 : _sliceViewModel).IsTransmitSlice = true;
                }
            }

            // VFO B is no longer used: its Slice goes, unless the port is set to SO2V
            if (!_rxVfoB && !_txVfoB && AutoRemoveSplitSlice)
            {
                RemoveSplitSlice();
            }

            return "";
        }

        /// <summary>
        /// VFO B: the second Slice, made as a copy of VFO A when there is none yet
        /// </summary>
        private SliceViewModel GetSplitSliceViewModel()
        {
            if (_sliceViewModel2 == null)
            {
                // A second Slice is requested from the radio as a clone of VFO A, and SliceIndex2
                // takes its letter, or null if none was created.
                SliceIndex2 = _mainViewModel.CreateSlice(_sliceViewModel);

                // _sliceViewModel2 is read again after SliceIndex2 is set. If it is still null,
                // the stored VFO B frequency is not applied and null is returned.
                if (_sliceViewModel2 != null && _vfoBFreq > 0)
                {
                    _sliceViewModel2.Freq = _vfoBFreq;
                }
            }

            return _sliceViewModel2;
        }

        private void RemoveSplitSlice()
        {
            SliceViewModel svm = _sliceViewModel2;
            if (svm == null)
            {
                return;
            }

            // The Slice's frequency is kept before closing, so later FB reads and a new split
            // Slice start from it. SliceIndex2 is cleared before Close, so the port stops looking
            // up that letter.
            _vfoBFreq = svm.Freq;
            SliceIndex2 = null;
            svm.Close();
        }

        /// <summary>
        /// IF: the receive VFO's frequency, transmit state, mode, VFO and split in the TS-2000 layout
        /// </summary>
        private string Parse_IF(string param)
        {
            // Reports the receive VFO, so after FR1 the frequency and mode are those of the second
            // Slice. The 38 characters are IF, the 11-digit frequency, five spaces, '+' and nine
            // zeros, then the MOX, mode and receive-VFO digits, '0', the split digit, '0000' and
            // ';'. Example: VFO A at 14.074 MHz USB, receiving, no split gives IF00014074000
            // +000000000020000000;
            SliceViewModel svm = RxSliceViewModel;

            if (param != "" || svm == null)
            {
                return "?;";
            }

            // MOX is reported as 0 while there is no radio view model.
            bool mox = _mainViewModel.RadioViewModel != null && _mainViewModel.RadioViewModel.Mox;

            // The split digit is 1 only when receive and transmit use different VFOs.
            return "IF" + FreqToString(svm.Freq) + "     +000000000" + (mox ? "1" : "0") + ModeToDigit(svm.DemodMode) +
                (RxOnB ? "1" : "0") + "0" + (RxOnB != TxOnB ? "1" : "0") + "0000;";
        }

        private static int ModeToDigit(string mode)
        {
            // Modes that have no entry of their own in _modes are mapped here: RTTY as 6, SAM as
            // 5, NFM and DFM as 4. The others use their index in _modes, so CW gives 3 (its first
            // index), DIGL gives 6, DIGU gives 9, and an unknown mode gives 0.
            switch (mode)
            {
                case "RTTY":
                    return 6;
                case "SAM":
                    return 5;
                case "NFM":
                case "DFM":
                    return 4;
            }

            return Math.Max(Array.IndexOf(_modes, mode), 0);
        }

        /// <summary>
        /// MD: mode of the receive VFO
        /// </summary>
        private string Parse_MD(string param)
        {
            // Reads and sets the mode of the receive VFO's Slice, so after FR1 it acts on the
            // second Slice.
            SliceViewModel svm = RxSliceViewModel;

            if (svm == null)
            {
                return "?;";
            }

            if (param == "")
            {
                return "MD" + ModeToDigit(svm.DemodMode) + ";";
            }

            // The parameter must be one digit whose _modes entry is not empty. MD0 and MD8 answer
            // ?;, MD7 sets CW just as MD3 does, MD6 sets DIGL and MD9 sets DIGU.
            if (param.Length != 1 || !char.IsAsciiDigit(param[0]) || _modes[param[0] - '0'] == "")
            {
                return "?;";
            }

            svm.DemodMode = _modes[param[0] - '0'];
            return "";
        }

        /// <summary>
        /// TX (TX0, TX1, TX2): transmit on the transmit VFO
        /// </summary>
        private string Parse_TX(string param)
        {
            // TX, TX0, TX1 and TX2 are accepted and all act the same. Any other parameter, or
            // having no radio, answers ?;.
            if (param.Length > 1 || (param != "" && (param[0] < '0' || param[0] > '2')) || _mainViewModel.RadioViewModel == null)
            {
                return "?;";
            }

            // With the option on, the transmit VFO's Slice becomes the transmit Slice before MOX
            // is set, so transmission starts on it.
            SliceViewModel svm = TxOnB ? _sliceViewModel2 : _sliceViewModel;
            if (svm != null && AutoSwitchTXSlice)
            {
                svm.IsTransmitSlice = true;
            }

            _mainViewModel.RadioViewModel.Mox = true;
            return "";
        }

        /// <summary>
        /// RX: back to receive
        /// </summary>
        private string Parse_RX(string param)
        {
            // Any parameter, or having no radio, answers ?;. Otherwise MOX is cleared and nothing
            // is answered.
            if (param != "" || _mainViewModel.RadioViewModel == null)
            {
                return "?;";
            }

            _mainViewModel.RadioViewModel.Mox = false;
            return "";
        }

        #endregion
    }
}
