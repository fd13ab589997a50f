using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using CatWPF.ViewModels;
using Flex.Smoothlake.FlexLib;
using Flex.Util;
using log4net;

namespace CatWPF.Ports
{
    public class WinkeyerPort : PortBase, IPort, IDisposable
    {
        #region Local variables

        private CWX _cwx;
        private RadioViewModel _radioViewModel;

        private readonly List<byte> _dataBuffer = new List<byte>();
        private readonly BlockingCollection<byte[]> _tokenQueue = new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>());
        private Thread _workerThread;
        private readonly CancellationTokenSource _workerCts = new CancellationTokenSource();
        private readonly object _processLock = new object();
        private bool _winkeyerHostOpen = false;
        private static int next_block = 0;
        private List<byte> unimplemented_cmds = new List<byte>();

        private byte _minwpm = 0;
        private byte _wpmrange = 0;
        private byte _potrange = 0;

        private bool _hostEcho = true;

        private HiPerfTimer _keyImmediateTimer = new HiPerfTimer();
        private AutoResetEvent _keyImmediateResetEvent = new AutoResetEvent(true);
        private bool _keyImmediate = false;
        private const double KEY_IMMEDIATE_WATCHDOG_LENGTH = 100;

        private byte _status = 0xC0;    //Status byte marker (bits 7 and 6 set) by default
        private const byte STATUS_BIT_BUSY = 4; //used to update the Busy bit (bit 2) of the status byte

        //dictionary of message blocks that have been queued to the Winkeyer buffer that are used to
        //track radio events that are associated with each message block
        private Dictionary<int, string> _queuedMessageDict = new Dictionary<int, string>();

        //dictionary of echo characters to be sent back to the host, indexed by the radio buffer index
        //of the echo characters. This dictionary is used to track when the CWX object triggers a callback
        //based on a CharSent or EraseSent event. When a character has been sent it is removed from this
        //dictionary and echoed back to the host.
        private SortedDictionary<int, string> _hostEchoDict = new SortedDictionary<int, string>();

        private int _winkeyerBufferBlock = 0;   //Block of messages associated with the winkeyer buffer's contents
        private int _winkeyerBufferRadioIndex = INVALID_BUFFER_RADIO_INDEX;    //radio index of the first character in the Winkeyer buffer
        private int _winkeyerBufferCursor = 0;  //index of the cursor pointer into the Winkeyer buffer
        private bool _winkeyerBufferOverwrite = false;  //flag to overwrite Winkeyer buffer at index (cursor - 1)
        private string _winkeyerBufferStr = ""; //the contents of the Winkeyer buffer;
        private const int INVALID_BUFFER_RADIO_INDEX = -99;
        #endregion Local variables

        #region Constructor

        public WinkeyerPort(IPortCommunication port_comm, IMainViewModel mainViewModel, ILog logger, string name = "")
            : base(mainViewModel, logger, name)
        {
            _portComm = port_comm;
            if (_portComm != null)
            {
                _portComm.DataMode = DataMode.ByteBuffer;
                _portComm.SetupWinkeyer();
                _portComm.PortDataBufferReceived += _portComm_PortDataBufferReceived;
            }

            if (_mainViewModel != null)
            {
                _mainViewModel.PropertyChanged += MainViewModel_PropertyChanged;
                if (_mainViewModel.RadioViewModel != null && _mainViewModel.RadioViewModel.Radio != null)
                {
                    _cwx = _mainViewModel.RadioViewModel.Radio.GetCWX();
                    SubscribeToCWXEvents();
                    _radioViewModel = _mainViewModel.RadioViewModel;
                    _radioViewModel.PropertyChanged += RadioViewModel_PropertyChanged;
                }
            }

            //Start dedicated worker thread
            _workerThread = new Thread(WorkerLoop)
            {
                Name = "WinkeyerPort Worker",
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };
            _workerThread.Start();

            // Sends the initial status byte (0xC0) as soon as the port is created, before the host
            // has opened.
            SendStatus();
        }

        private void MainViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Runs only when the RadioViewModel instance actually changes.
            if (e.PropertyName == "RadioViewModel" && _radioViewModel != _mainViewModel.RadioViewModel)
            {
                //Unsubscribe from any previous RadioViewModel and CWX events
                if (_radioViewModel != null)
                {
                    _radioViewModel.PropertyChanged -= RadioViewModel_PropertyChanged;
                    // Also sets _cwx to null, so no events from the old radio reach this port.
                    UnsubscribeToCWXEvents();
                }

                _radioViewModel = _mainViewModel.RadioViewModel;
                if (_radioViewModel != null && _mainViewModel.RadioViewModel.Radio != null)
                {
                    //Get the new CWX object and subscribe to CWX events if a RadioViewModel exists
                    _cwx = _mainViewModel.RadioViewModel.Radio.GetCWX();
                    SubscribeToCWXEvents();
                    _radioViewModel.PropertyChanged += RadioViewModel_PropertyChanged;
                }

                // Buffer positions and block ids refer to the previous radio's CW buffer, so all
                // tracking is reset.
                ClearInputBuffer();
            }
        }

        private void RadioViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_mainViewModel == null || _mainViewModel.RadioViewModel == null)
                return;

            //Check for MOX property changed from true to false and key immediate is in progress.
            if (e.PropertyName == "Mox" && !_radioViewModel.Mox && _keyImmediate == true)
            {
                // A key immediate still down when MOX drops would otherwise stay flagged until the
                // watchdog or a clear releases it.
                KeyImmediateUp();       //turn off key immediate TX if MOX is false
            }
        }

        private void UnsubscribeToCWXEvents()
        {
            if (_cwx != null)
            {
                _cwx.MessageQueued -= _cwx_MessageQueued;
                _cwx.CharSent -= _cwx_CharSent;
                _cwx.EraseSent -= _cwx_EraseSent;
                _cwx.InsertQueued -= _cwx_InsertQueued;
                _cwx = null;
            }
        }

        private void SubscribeToCWXEvents()
        {
            if (_cwx != null)
            {
                _cwx.MessageQueued += _cwx_MessageQueued;
                _cwx.CharSent += _cwx_CharSent;
                _cwx.EraseSent += _cwx_EraseSent;
                _cwx.InsertQueued += _cwx_InsertQueued;
            }
        }

        public void Dispose()
        {
            //Unsubscribe events
            if (_portComm != null)
                _portComm.PortDataBufferReceived -= _portComm_PortDataBufferReceived;

            //Stop background worker
            try { _tokenQueue.CompleteAdding(); } catch (ObjectDisposedException) { }
            try { _workerCts.Cancel(); } catch (ObjectDisposedException) { }
            // Waits at most one second for the worker to finish. The queue and token source are
            // disposed only after this.
            try { _workerThread?.Join(1000); } catch (ThreadStateException) { }

            //Unsubscribe events
            if (_mainViewModel != null)
            {
                _mainViewModel.PropertyChanged -= MainViewModel_PropertyChanged;
            }

            UnsubscribeToCWXEvents();

            if (_radioViewModel != null)
            {
                _radioViewModel.PropertyChanged -= RadioViewModel_PropertyChanged;
            }

            //Dispose resources
            try { _tokenQueue.Dispose(); } catch (ObjectDisposedException) { }
            try { _workerCts.Dispose(); } catch (ObjectDisposedException) { }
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
                    _portComm.PortDataBufferReceived -= _portComm_PortDataBufferReceived;
                }

                // After the base setter runs, the new connection gets the same byte-buffer setup
                // and handler as in the constructor.
                base.PortComm = value;

                if (_portComm != null)
                {
                    _portComm.DataMode = DataMode.ByteBuffer;
                    _portComm.SetupWinkeyer();
                    _portComm.PortDataBufferReceived += _portComm_PortDataBufferReceived;
                }
            }
        }

        #endregion

        /// <summary>
        /// This method handles receiving the COM port data from the host.
        /// </summary>
        /// <param name="port_data"></param>
        private void _portComm_PortDataBufferReceived(byte[] port_data)
        {
            OnDataBufferReceived(port_data);

            List<byte[]> data;

            //Enqueue tokens for processing
            lock (_dataBuffer)
            {
                // The lock keeps overlapping receive events from interleaving appends with
                // tokenizing. Leftover partial commands stay in _dataBuffer between calls.
                _dataBuffer.AddRange(port_data);

                // Tokenize message based on Winkeyer commands
                data = TokenizeBuffer(_dataBuffer);
            }

            foreach (var item in data)
            {
                try
                {
                    // Add throws InvalidOperationException once Dispose has called CompleteAdding;
                    // the remaining tokens are then discarded.
                    _tokenQueue.Add(item);
                }
                catch (InvalidOperationException)
                {
                    //queue completed: stop
                    break;
                }
            }

            return;
        }

        /// <summary>
        /// Dedicated thread responsible for Winkeyer command processing
        /// and host replies.
        /// </summary>
        private void WorkerLoop()
        {
            try
            {
                //Blocking consume until CompleteAdding is called
                foreach (var cmd in _tokenQueue.GetConsumingEnumerable(_workerCts.Token))
                {
                    try
                    {
                        byte[] reply;

                        lock (_processLock)
                        {
                            reply = private_ProcessCommand(cmd);
                        }

                        // Reply OUTSIDE the lock to avoid deadlocks with UI/CAT threads
                        Reply(reply);
                    }
                    catch (Exception)
                    {
                        // Protect the worker thread from command-specific errors
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal shutdown path
            }
            catch (ObjectDisposedException)
            {
                // Queue or CTS disposed
            }
        }


        /// <summary>
        /// Tokenize the commands from the Winkeyer command-message
        /// based on a received opcode and expected message length.
        /// </summary>
        /// <param name="buffer"></param>
        private List<byte[]> TokenizeBuffer(List<byte> buffer)
        {
            List<byte[]> data = new List<byte[]>();

            //Message lengths of each opcode 0x00 ... 0x1F, including the opcode itself.
            int[] MessageLength =
            {
                2,  // 0x00 - Admin (length depends on the sub-command)
                2,  // 0x01
                2,  // 0x02 - Set WPM speed
                2,  // 0x03
                3,  // 0x04
                4,  // 0x05 - Setup speed pot
                2,  // 0x06
                1,  // 0x07 - Get speed pot
                1,  // 0x08 - Backspace
                2,  // 0x09
                1,  // 0x0A - Clear buffer
                2,  // 0x0B - Key immediate
                2,  // 0x0C
                2,  // 0x0D
                2,  // 0x0E - Set Winkeyer mode
                16, // 0x0F - Load default settings
                2,  // 0x10
                2,  // 0x11
                2,  // 0x12
                1,  // 0x13
                2,  // 0x14
                1,  // 0x15 - Request status
                2,  // 0x16 - Pointer command (length depends on the sub-command)
                2,  // 0x17
                2,  // 0x18
                2,  // 0x19
                2,  // 0x1A
                3,  // 0x1B
                2,  // 0x1C - Buffered speed change
                2,  // 0x1D
                1,  // 0x1E - Cancel buffered speed change
                1,  // 0x1F
            };

            //Message lengths of the Admin (0x00) sub-commands, indexed by the sub-command byte.
            int[] MessageParams =
            {
                2,  // 0x00
                2,  // 0x01
                2,  // 0x02
                2,  // 0x03
                3,  // 0x04
                2,  // 0x05
                2,  // 0x06
                2,  // 0x07
                2,  // 0x08
                2,  // 0x09
                2,  // 0x0A
                258, // 0x0B
                3,  // 0x0C
                3,  // 0x0D
                3,  // 0x0E
                2,  // 0x0F
                2,  // 0x10
                2,  // 0x11
                2,  // 0x12
                2,  // 0x13
                2,  // 0x14
                3,  // 0x15
            };

            //Message lengths of the pointer command (0x16) sub-commands, indexed by the sub-command byte.
            int[] KeyMod =
            {
                2, //0x00 - clear pointer
                3, //0x01 - overwrite at position
                3, //0x02 - insert at position
                3, //0x03 - add null characters
            };

            // Bytes before start_pos are consumed; they are removed from the buffer in one step at
            // the end.
            int start_pos = 0;  // Remember where last command ended - faster than deleting commands as they are processed.

            // Printable "message" that can not handled in this command set and therefore is send through Queue(message).
            List<byte> message_block = new List<byte>();

            // loop until to the end of the buffer
            bool loop = true;
            // Example: bytes 'A','B',0x0A,0x02 give [81,'A','B'] and [0x0A]. The lone 0x02 needs 2
            // bytes, so it stays in the buffer for the next receive.
            while (loop)
            {
                int available_bytes = buffer.Count - start_pos;
                if (available_bytes == 0)
                {
                    loop = false;
                    continue;
                }

                // Peek at next byte
                byte opcode = buffer[start_pos];

                // Imperative command range: 0x00 .. 0x1F
                if (opcode <= 0x1F)
                {
                    // Determine length by opcode, but handle mode dependencies for some opcodes
                    int expectedLen = MessageLength[(int)opcode];

                    switch (opcode)
                    {
                        case 0x00:  // Admin: has sub-modes
                            // With only the opcode present, expectedLen stays at the table default
                            // of 2, so the scan waits for the sub-command byte before deciding the
                            // real length.
                            if (available_bytes >= 2)
                            {
                                byte sub = buffer[start_pos + 1];
                                // Sub-command bytes beyond the table fall back to the opcode's
                                // default length of 2.
                                if (sub < MessageParams.Length)
                                {
                                    expectedLen = MessageParams[(int)sub];
                                }
                            }
                            break;
                        case 0x16:  // Pointer command: has sub-modes
                            if (available_bytes >= 2)
                            {
                                byte mod = buffer[start_pos + 1];
                                if (mod < KeyMod.Length)
                                {
                                    expectedLen = KeyMod[(int)mod];
                                }
                            }
                            break;
                    }

                    // Need full command present
                    if (available_bytes < expectedLen)
                    {
                        // An incomplete command ends the scan. Its bytes, from start_pos on,
                        // remain in the caller's buffer after RemoveRange and are completed by
                        // later data.
                        loop = false;
                        continue;
                    }

                    // Extract full command bytes (avoid modifying `buffer` we are scanning)
                    byte[] cmd = buffer.GetRange(start_pos, expectedLen).ToArray();

                    //Enqueue previously-deferred printable message as a synthetic '[81, payload...]'.
                    //The parser's Parse_Q expects cmd[0] == 81 and payload in cmd[1..].
                    if (message_block.Count > 0)
                    {
                        // 81 is above 0x1F, so a token starting with it can never be mistaken for
                        // a real opcode. Pending text is flushed before the command so the
                        // original ordering is kept.
                        List<byte> msg_cmd = new List<byte>();
                        msg_cmd.Add(81);
                        msg_cmd.AddRange(message_block);
                        data.Add(msg_cmd.ToArray());
                        message_block.Clear();
                    }

                    //Enqueue command
                    data.Add(cmd);

                    //Advance tokenizing cursor and iterate to next set of bytes
                    start_pos += expectedLen;
                }
                else // Printable message bytes
                {
                    // Defer handling until we hit next command
                    message_block.Add(buffer[start_pos]);
                    start_pos++;
                    continue;
                }
            }

            //End of the buffer: handle dangling printable bytes by enqueuing as synthetic command
            if (message_block.Count > 0)
            {
                // Trailing printable bytes are always emitted, even when an incomplete command is
                // left waiting.
                List<byte> msg_cmd = new List<byte>();
                msg_cmd.Add(81);
                msg_cmd.AddRange(message_block);
                data.Add(msg_cmd.ToArray());
            }

            //Remove processed bytes
            buffer.RemoveRange(0, start_pos);

            return data;
        }

        #region TCP/IP

        public void ProcessCommand(string command)
        {
            return;
        }

        #endregion

        #region Test

        public string TestCommand(string command)
        {
            return "";
        }

        public byte[] TestCommand(byte[] command)
        {
            lock (_processLock)
            {
                // Uses the same lock as the worker thread so a test call never interleaves with
                // live processing. The reply is returned, not sent to the host.
                return private_ProcessCommand(command);
            }
        }
        #endregion

        private byte[] private_ProcessCommand(byte[] command)
        {
            //Local variables
            byte[] reply = new byte[0]; //empty byte array as a return

            // empty reply
            if (command == null || command.Length == 0)
                return new byte[0];

            // Until an Admin host-open arrives, every token except Admin commands is dropped,
            // including queued printable text.
            if (!_winkeyerHostOpen && command[0] != 0)
                return reply;

            //Spin-wait on Winkeyer buffer sync at a high level in code to
            //avoid creating new helper methods everywhere
            for (int i = 0; i < 100; i++)
            {
                //No buffer contents or we have the correct block index to sync to,
                //so stop waiting and continue processing
                if (_winkeyerBufferBlock == 0 || _winkeyerBufferRadioIndex != INVALID_BUFFER_RADIO_INDEX)
                {
                    break;
                }

                // At most 100 passes of 5 ms, about 500 ms, waiting for the radio to report the
                // first block's index. After that the command runs anyway. Cancellation ends the
                // wait with an empty reply.
                if (_workerCts.IsCancellationRequested) return reply;
                Thread.Sleep(5);
            }

            // Special case for printables
            if (command[0] == 81)
            {
                reply = Parse_Q(command);
            }
            else
            {
                byte cmd = command[0];

                // Immediate commands. Works much the same way as commands.
                switch (cmd)
                {
                    case 0x00:
                        reply = Parse_00(command);
                        break;
                    case 0x02:
                        reply = Parse_02(command);
                        break;
                    case 0x05:
                        reply = Parse_05(command);
                        break;
                    case 0x07:
                        reply = Parse_07(command);
                        break;
                    case 0x08:
                        reply = Parse_08(command);
                        break;
                    case 0x0A:
                        reply = Parse_0A(command);
                        break;
                    case 0x0B:
                        reply = Parse_0B(command);
                        break;
                    case 0x0E:
                        reply = Parse_0E(command);
                        break;
                    case 0x0F:
                        reply = Parse_0F(command);
                        break;
                    case 0x15:
                        reply = Parse_15(command);
                        break;
                    case 0x16:
                        reply = Parse_16(command);
                        break;
                    case 0x1C:
                        reply = Parse_1C(command);
                        break;
                    case 0x1E:
                        reply = Parse_1E(command);
                        break;
                    default:
                        // always expect that command parse routines at this level are of the form
                        //     Parse_XX where XX is hex notation
                        //     add opcode to the list of unimplemented commands
                        if (!unimplemented_cmds.Contains(cmd))
                            unimplemented_cmds.Add(cmd);
                        break;
                }
            }

            return reply;
        }

        /// <summary>
        /// Sends a reply to the host if there is anything to send.
        /// </summary>
        /// <param name="reply"></param>
        private void Reply(byte[] reply)
        {
            // Empty replies are the normal result of most commands and are not sent.
            if (reply == null || reply.Length == 0) return;
            _portComm?.ReplyBuffer(reply);
            OnReplyBufferSent(reply);
        }

        /// <summary>
        /// This is a printable character, not a command.
        /// </summary>
        /// <param name="command"></param>
        private byte[] Parse_Q(byte[] command)
        {
            // Skips the synthetic 81 marker and decodes the rest as ASCII text.
            string data = UTF8Encoding.ASCII.GetString(command, 1, command.Length-1);
            Queue(data);
            return new byte[0];
        }

        /// <summary>
        /// Admin
        /// </summary>
        private byte[] Parse_00(byte[] command)
        {
            byte[] reply = new byte[0];
            
            // Only 2-byte forms, plus the 3-byte echo test, are acted on. Longer admin forms are
            // consumed by the tokenizer but produce no action or reply.
            if (command.Length == 2 || (command.Length == 3 && command[1] == 4))
            {
                switch (command[1])
                {
                    case 0: //not implemented
                        break;

                    case 1: //reset
                        _winkeyerHostOpen = false;
                        // Reset closes the host and discards all buffered text, radio CW buffer
                        // contents and echo tracking.
                        ClearInputBuffer();
                        break;

                    case 2: //host open
                        _winkeyerHostOpen = true;
                        reply = ByteToBuffer(10);   //Reply with the firmware version
                        break;

                    case 3: //host close
                        _winkeyerHostOpen = false;
                        break;

                    case 4: //Echo test. Echo the following byte
                        reply = new byte[] { command[2] };
                        break;

                    case 5: //not implemented for this application
                        reply = ByteToBuffer(0);
                        break;

                    case 6: //not implemented for this application
                        reply = ByteToBuffer(0);
                        break;

                    case 9:
                        reply = ByteToBuffer(0);
                        break;

                    default:
                        break;
                }
            }

            return reply;
        }

        /// <summary>
        /// Set WPM Speed
        /// </summary>
        private byte[] Parse_02(byte[] command)
        {
            if (command.Length == 2)
            {
                byte param = command[1];
                if (param >= 5 && param <= 99)  //only set speed between 5 and 99 WPM
                {
                    if (_mainViewModel != null && _mainViewModel.RadioViewModel != null)
                    {
                        _mainViewModel.RadioViewModel.CWSpeed = param;
                    }
                    // The speed change is applied directly, then the same special message as a
                    // cancel of a buffered speed change is queued.
                    Queue("{IWPM=END}");
                }
            }
            return new byte[0];
        }

        /// <summary>
        /// Set speed pot
        /// </summary>
        private byte[] Parse_05(byte[] command)
        {
            if (command.Length == 4)
            {
                _minwpm = command[1];
                _wpmrange = command[2];
                _potrange = command[3];
            }

            return new byte[0];
        }

        /// <summary>
        /// Read Speed Pot
        /// </summary>
        private byte[] Parse_07(byte[] command)
        {
            if (command.Length == 1)
            {
                // assume 50% speed pot setting so don't depend on winkeyer pins
                byte halfbwpm = (byte)(_minwpm + _wpmrange / 2);
                // the pot value is sent above the minimum speed, tagged 10 in bits 7-6
                return ByteToBuffer((byte)(0x80 | (halfbwpm - _minwpm)));
            }

            return new byte[0];
        }

        /// <summary>
        /// Backspace
        /// </summary>
        private byte[] Parse_08(byte[] command)
        {
            if (command.Length == 1)
            {
                if (_cwx != null)
                {
                    // Backspace 1 character
                    _cwx.Erase(1);
                }
            }
            return new byte[0];
        }

        /// <summary>
        /// Clear Buffer
        /// </summary>
        private byte[] Parse_0A(byte[] command)
        {
            if (command.Length == 1)
            {
                ClearInputBuffer();
            }
            return new byte[0];
        }

        /// <summary>
        /// Key Immediate
        /// </summary>
        private byte[] Parse_0B(byte[] command)
        {
            if (command.Length == 2)
            {
                if (command[1] == 1)
                {
                    KeyImmediateDown();
                }
                else if (command[1] == 0)
                {
                    KeyImmediateUp();
                }
            }

            return new byte[0];
        }
        /// <summary>
        /// Set Mode
        /// </summary>
        private byte[] Parse_0E(byte[] command)
        {
            if (command.Length == 2)
            {
                byte param = command[1];
                // Echo is enabled when either of the two masked bits is set.
                _hostEcho = ((param & 0b01000100) > 0);
            }
            return new byte[0];
        }

        /// <summary>
        /// Load Default Settings
        /// </summary>
        private byte[] Parse_0F(byte[] command)
        {
            if (command.Length == 16)
            {
                // Only the speed setting is used
                byte speed = command[2];   //setting for speed pot

                if (_mainViewModel != null && _mainViewModel.RadioViewModel != null && speed >= 5 && speed <= 99)
                {
                    if (_mainViewModel != null && _mainViewModel.RadioViewModel != null)
                    {
                        _mainViewModel.RadioViewModel.CWSpeed = speed;
                    }
                }
            }

            return new byte[0];
        }

        /// <summary>
        /// Status: return the contents of the current _status field
        /// </summary>
        private byte[] Parse_15(byte[] command)
        {
            if (command.Length == 1)
                return ByteToBuffer(_status);
            else
                return new byte[0];
        }

        /// <summary>
        /// Pointer actions
        /// </summary>
        private byte[] Parse_16(byte[] command)
        {
            if (command.Length >= 2)
            {
                switch (command[1])
                {
                    case 0x00:
                        if (command.Length == 2)
                            ClearInputBuffer();
                        break;
                        
                    case 0x01:
                        // set radio buffer overwrite mode at command[2]
                        if (command.Length == 3)
                        {
                            // Only the mode and cursor change here; the next printable text or
                            // 0x16/0x03 command acts on them.
                            _winkeyerBufferOverwrite = true;
                            _winkeyerBufferCursor = command[2];
                        }
                        break;

                    case 0x02:
                        // set radio buffer insert mode at command[2]
                        if (command.Length == 3)
                        {
                            _winkeyerBufferOverwrite = false;
                            _winkeyerBufferCursor = command[2];
                        }
                        break;

                    case 0x03:
                        // at least we need to queue the winkeyer command into our radio buffer
                        // by inserting "spaces" (0's) into our radio buffer
                        if (command.Length == 3)
                        {
                            byte number_spaces = command[2];
                            string spaces = "";
                            // Null placeholders are inserted into the Winkeyer string only; the
                            // radio is told nothing about them. GetRadioIndex skips them.
                            if (_winkeyerBufferCursor < _winkeyerBufferStr.Length)
                            {
                                if (_winkeyerBufferOverwrite)
                                {
                                    //cursor points to where the next character to be deleted is to be placed,
                                    //so we are actually overwriting the character at (winkeyer buffer cursor - 1)
                                    int overWriteIndex = Math.Max(_winkeyerBufferCursor - 1, 0);

                                    //get the number of valid characters that are about to be overwritten
                                    int overwriteSpan = Math.Min((int)number_spaces, _winkeyerBufferStr.Length - overWriteIndex);
                                    // Existing placeholders in the span have no radio counterpart,
                                    // so they are not counted toward the radio erase.
                                    int numberCharatersInOverwrite = overwriteSpan;
                                    for (int i = 0; i < overwriteSpan; i++)
                                    {
                                        if (_winkeyerBufferStr[overWriteIndex + i] == 0)
                                        {
                                            numberCharatersInOverwrite--;
                                        }
                                    }
                                    if (numberCharatersInOverwrite > 0)
                                    {
                                        //overwrite characters in winkeyerBufferString
                                        int radioIndex = GetRadioIndex(overWriteIndex);
                                        // A negative index means the buffer is not yet synced to
                                        // the radio, and no radio erase is sent.
                                        if (radioIndex >= 0)
                                        {
                                            _cwx.Erase(numberCharatersInOverwrite, radioIndex);
                                        }
                                    }
                                    // The replaced span becomes number_spaces nulls. Example:
                                    // number_spaces 3 over "XY" at the end of the buffer removes 2
                                    // characters and inserts 3 nulls.
                                    _winkeyerBufferStr = _winkeyerBufferStr.Remove(overWriteIndex, overwriteSpan);
                                    _winkeyerBufferStr = _winkeyerBufferStr.Insert(overWriteIndex, spaces.PadLeft(number_spaces, '\0'));
                                    _winkeyerBufferCursor += number_spaces;
                                }
                                else
                                {
                                    //insert mode - insert null characters at the cursor
                                    _winkeyerBufferStr = _winkeyerBufferStr.Insert(_winkeyerBufferCursor, spaces.PadLeft(number_spaces, '\0'));
                                    _winkeyerBufferCursor += number_spaces;
                                }
                            }
                            else
                            {
                                // Cursor at or past the end: placeholders are appended, and the
                                // cursor moves past them.
                                _winkeyerBufferStr += spaces.PadLeft(number_spaces, '\0');
                                _winkeyerBufferCursor += number_spaces;
                            }
                        }
                        break;

                    default: break;
                }
            }
            return new byte[0];
        }

        /// <summary>
        /// Buffered speed change
        /// </summary>
        private byte[] Parse_1C(byte[] command)
        {
            if (command.Length == 2)
            {
                // A buffered speed change command uses a speed change replace character followed by a byte
                // value in the 0x5 to 0x63 range (5 to 99 WPM)
                byte param = command[1];
                if (param >= 5 && param <= 99)
                {
                    //Queue speed change replace character for message to follow
                    Queue("{IWPM=" + param.ToString() + "}");
                }
            }

            //No reply
            return new byte[0];
        }

        /// <summary>
        /// Cancel buffered speed change
        /// </summary>
        private byte[] Parse_1E(byte[] command)
        {
            if (command.Length == 1)
            {
                Queue("{IWPM=END}");
            }

            return new byte[0];
        }

        #region Local methods

        /// <summary>
        /// Convert a byte to another buffer
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        private byte[] ByteToBuffer(byte b)
        {
            return new byte[1] { b };
        }

       /// <summary>
       /// Reset all input and buffering states
       /// </summary>
       private void ClearInputBuffer()
       {
            // Uses the same lock as the CWX callbacks so a clear cannot interleave with echo
            // bookkeeping.
            lock (_hostEchoDict)
            {
                if (_cwx != null)
                {
                    //Clear the CWX string
                    _cwx.ClearBuffer();
                 }

                //The queued messages and the host echo array are cleared out regardless.
                if (_queuedMessageDict.Count > 0) _queuedMessageDict.Clear();
                if (_hostEchoDict.Count > 0) _hostEchoDict.Clear();

                // Block 0 means no reference block, so the next non-special Queue call starts a
                // new one and the worker's sync wait is skipped until then.
                _winkeyerBufferBlock = 0;
                _winkeyerBufferRadioIndex = INVALID_BUFFER_RADIO_INDEX;
                _winkeyerBufferCursor = 0;
                _winkeyerBufferStr = "";

                //Stop the key immediate if it is still active
                if (_keyImmediate == true)
                {
                    KeyImmediateUp();
                }

                //Clear Busy bit (bit 2) and preserve all others
                Status = (byte)(_status & ~STATUS_BIT_BUSY);
            }
        }

        /// <summary>
        /// Initiate a key immediate down command to the radio. A watchdog thread will be
        /// left behind if the key immediate has not been finished after a certain amount
        /// of time. 
        /// </summary>
        private void KeyImmediateDown()
        {
            if (_radioViewModel == null) return;

            _keyImmediate = true;
            _radioViewModel.CWKeyImmediate(true);
            // Starts timing the key-down. Each call also starts its own watchdog thread.
            _keyImmediateTimer.Start();
            Thread keyImmediateWatchdog = new Thread(KeyImmediateWatchdog)
            {
                Name = "Key Immediate Watchdog Thread",
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };
            keyImmediateWatchdog.Start();
        }

        /// <summary>
        /// Stops the key immediate command to the radio if it is in progress. This method
        /// will set a reset event for the watchdog thread to avoid side-effects to the
        /// other threads if a watchdog exists.
        /// </summary>
        private void KeyImmediateUp()
        {
            // The flag is cleared before the null check, so a running watchdog exits even when no
            // radio view model is present.
            _keyImmediate = false;
            if (_radioViewModel == null) return;

            _radioViewModel.CWKeyImmediate(false);
            // Wakes the watchdog from its wait so it can see that the flag is cleared.
            _keyImmediateResetEvent.Set();
        }

        /// <summary>
        /// Watchdog thread to find when a key immediate is stuck on a radio. This method
        /// will perform the stopping command on the radio if the watchdog duration has
        /// elapsed.
        /// </summary>
        private void KeyImmediateWatchdog()
        {
            while (_keyImmediate)
            {
                // Stop is called on every pass so Duration reflects the time since key-down. Once
                // it exceeds KEY_IMMEDIATE_WATCHDOG_LENGTH the key is released.
                _keyImmediateTimer.Stop();
                if (_keyImmediateTimer.Duration > KEY_IMMEDIATE_WATCHDOG_LENGTH)
                {
                    KeyImmediateUp();
                }
                // The reset event starts signaled, so the first wait returns immediately. After
                // that the watchdog re-checks at least once per second.
                _keyImmediateResetEvent.WaitOne(1000);
            }
        }

        /// <summary>
        /// Event subscription to process queued message in the Winkeyer buffer and 
        /// associates them with a block index and the radio index of the first character is the message block.
        /// _winkeyerBufferRadioIndex will only be set if a valid block index is passed to this method and is
        /// in the Winkeyer buffer.
        /// </summary>
        /// <param name="block"></param>
        /// <param name="radio_index"></param>
        private void _cwx_MessageQueued(int block, int radio_index)
        {
            lock (_hostEchoDict)
            {
                PrintHostEchoDict();
                // Only the reference block's callback sets the buffer's radio index; other blocks
                // only add echo entries.
                if (_winkeyerBufferBlock == block)
                {
                    _winkeyerBufferRadioIndex = radio_index;
                }

                //Find the message in the message queue
                string message_str = null;
                lock (_queuedMessageDict)
                {
                    if (_queuedMessageDict.ContainsKey(block))
                    {
                        message_str = _queuedMessageDict[block];
                        _queuedMessageDict.Remove(block);
                    }
                }

                // Special messages are consumed here without echo entries, but their removal may
                // still let the busy bit clear.
                if (message_str == null || message_str.StartsWith("{"))
                {
                    //Message was not found or is a special message that is not echoed back to the host
                    CheckToUnsetBusyBit();
                    return;
                }

                //Create an indexed entry in _hostEchoDict for each letter at the index of the radio
                for (int radio_index_message = 0; radio_index_message < message_str.Length; radio_index_message++)
                {
                    // One echo entry per character, keyed by its position in the radio buffer.
                    // Example: radio_index 40 and message "AB" give 40:'A' and 41:'B'.
                    _hostEchoDict[radio_index + radio_index_message] = message_str.Substring(radio_index_message, 1);
                }
                PrintHostEchoDict();
                
                //Set Busy bit
                Status |= STATUS_BIT_BUSY;
            }
        }

        /// <summary>
        /// This event subscription listens to callbacks from the CWX object when individual characters
        /// are transmitted over-the-air. If the event handler finds an index that corresponds to the 
        /// component character of the Winkeyer buffer message at the index, the character will be echoed
        /// back to the host and cleared from the host echo dictionary.
        /// </summary>
        /// <param name="index"></param>
        private void _cwx_CharSent(int index)
        {
            lock (_hostEchoDict)
            {
                PrintHostEchoDict();
                //Find the character in the message queue
                string message_str = null;
                if (_hostEchoDict.ContainsKey(index))
                {
                    message_str = _hostEchoDict[index];
                    _hostEchoDict.Remove(index);
                }
                PrintHostEchoDict();

                // Indexes with no echo entry (special messages, text not from the host) are
                // ignored.
                if (message_str == null) return;

                //Reply with echo characters if required
                if (_hostEcho)
                {
                    // Characters are echoed one at a time in the order the radio reports them
                    // sent, not in the order queued.
                    Reply(new byte[] { (byte)message_str[0] });
                }

                CheckToUnsetBusyBit();
            }
        }

        /// <summary>
        /// Helper function to abstract the logic for checking if the busy bit needs to be cleared
        /// </summary>
        private void CheckToUnsetBusyBit()
        {
            //Check to see if there are any echo characters in the buffer. If device is not busy sending characters,
            //(signalled by dictionary entries in _queuedMessageDict), _status unsets the Busy bit.
            if (_hostEchoDict.Count == 0 && _queuedMessageDict.Count == 0)
            {
                // Busy clears only when nothing is waiting to be echoed and no queued block is
                // still awaiting its radio callback.
                Status = (byte)(_status & ~STATUS_BIT_BUSY);    //clear bit
            }
        }

        /// <summary>
        /// This event subscription listens to whenever the Winkeyer buffer deletes characters 
        /// between the index start and stop. A successful operation against the radio will result
        /// in an event that contains a range that matches the deleted characters in the Winkeyer
        /// buffer.
        /// 
        /// If the method finds a radio index that was deleted that is also a character in a sent message
        /// block (thus part of the _hostEchoDict, the character is removed from the host echo dictionary 
        /// and will not be echoed back to the host to confirm that the character is sent. Indexes after
        /// the removed radio index are shifted.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        private void _cwx_EraseSent(int start, int stop)
        {
            lock (_hostEchoDict)
            {
                PrintHostEchoDict();
                //Find the existing characters in the message queue that will be deleted and do not
                //echo them back to the host.
                for (int i = start; i <= stop; i++)
                {
                    // Erased characters are dropped from the echo map so they are never echoed
                    // back as sent.
                    if (_hostEchoDict.ContainsKey(i))
                    {
                        _hostEchoDict.Remove(i);
                    }
                }

                //Adjust remaining keys after removed range
                int removedCount = stop - start + 1;
                if (_hostEchoDict.Count > 0)
                {
                    // Shifts every echo entry above the erased range down by the number of erased
                    // characters, working upward so each key moves before its new slot is needed.
                    // Example: keys 10..14, erase 11..12. Keys 11 and 12 are removed and
                    // removedCount is 2. Key 13 moves to 11 and key 14 moves to 12. Keys 13 and 14
                    // are then dropped because they lie within removedCount of the last key,
                    // leaving 10, 11, 12.
                    for (int end_of_buffer = _hostEchoDict.Keys.Last(), newKey = stop + 1; newKey <= end_of_buffer; newKey++)
                    {
                        if (_hostEchoDict.ContainsKey(newKey) == true)
                        {
                            _hostEchoDict[newKey - removedCount] = _hostEchoDict[newKey];

                            //Remove the end value since the dictionary value has been shifted to another
                            if (end_of_buffer - newKey < removedCount)
                            {
                                _hostEchoDict.Remove(newKey);
                            }
                        }
                    }
                }

                if (_hostEchoDict.Count == 0 && _queuedMessageDict.Count == 0)
                {
                    //Winkeyer Busy bit must be unset with this event handler.
                    Status = (byte)(_status & ~STATUS_BIT_BUSY);    //clear bit
                }
                PrintHostEchoDict();
            }
        }

        /// <summary>
        /// Private method to walk the dictionary, used for debugging characters over-the-air.
        /// </summary>
        private void PrintHostEchoDict()
        {
            lock (_hostEchoDict)
            {
                foreach (int key in _hostEchoDict.Keys)
                {
                }
            }
        }

        /// <summary>
        /// Event subscription that will process characters in the queue when a Winkeyer insert is
        /// requested by the host at a certain index. Because the dictionaries are sorted
        /// ascending, they must be shifted over to the right to support inserts. Inserted keys
        /// are subsequently added to the dictionary after the room has been made.
        /// </summary>
        /// <param name="block">The block id of the queued message</param>
        /// <param name="radio_index">The radio index where the message is inserted</param>
        private void _cwx_InsertQueued(int block, int radio_index)
        {
            lock (_hostEchoDict)
            {
                //Handle Winkeyer buffer sync here by setting the radio index of the Winkeyer buffer block.
                PrintHostEchoDict();
                if (_winkeyerBufferBlock == block)
                {
                    _winkeyerBufferRadioIndex = radio_index;
                }

                //Find the message in the message queue
                string message_str = null;
                lock (_queuedMessageDict)
                {
                    if (_queuedMessageDict.ContainsKey(block))
                    {
                        message_str = _queuedMessageDict[block];
                        _queuedMessageDict.Remove(block);
                    }
                }

                if (message_str == null || message_str.StartsWith("{"))
                {
                    //Message was not found or is a special message that is not echoed back to the host
                    CheckToUnsetBusyBit();
                    return;
                }

                //Shift buffer up to make room for insert child of block with index of radio_index
                if (_hostEchoDict.Count > 0)
                {
                    // Walks from the highest key down so no entry is overwritten before it has
                    // moved. Example: keys 10..14, a 2-character insert at 11. Keys 14..11 become
                    // 16..13. The old slots 11 and 12 are then refilled by the inserted characters
                    // below.
                    for (int new_key = _hostEchoDict.Keys.Last(); new_key >= radio_index; new_key--)
                    {
                        if (_hostEchoDict.ContainsKey(new_key) == true)
                        {
                            _hostEchoDict[new_key + message_str.Length] = _hostEchoDict[new_key];
                        }
                    }
                }

                for (int i = 0; i < message_str.Length; i++)
                {
                    _hostEchoDict[radio_index + i] = message_str.Substring(i, 1);
                }
                PrintHostEchoDict();

                //Set Busy bit
                Status |= STATUS_BIT_BUSY;
            }
        }

        /// <summary>
        /// Class property to set the status byte and send it back to the host when it changes.
        /// </summary>
        public byte Status
        {
            get => _status;
            set
            {
                // The status byte is sent to the host only when it actually changes. This can
                // happen on a CWX callback thread while _hostEchoDict is locked.
                if (_status != value)  //Set bits that have changed
                {
                    _status = value;
                    SendStatus();
                }
            }
        }

        /// <summary>
        /// Convenience method for sending status byte field
        /// </summary>
        private void SendStatus()
        {
            Reply(ByteToBuffer(_status));
        }

        /// <summary>
        /// Method to queue a message to the CWX object. If the Winkeyer buffer cursor is inside the buffer,
        /// the message is inserted (or overwrites) at the matching radio index, otherwise it is appended.
        /// 
        /// Special messages (starting with '{') do not change the Winkeyer buffer contents.
        /// </summary>
        /// <param name="msg">Message to be processed by the CWX object</param>
        private void Queue(string msg)
        {
            // next_block is static, so block ids are unique across all WinkeyerPort instances and
            // are never 0 after the first increment.
            int block = Interlocked.Increment(ref next_block);

            // Special messages ("{...}") go to the radio and are tracked in _queuedMessageDict,
            // but never change the Winkeyer buffer string or cursor.
            bool special_message = msg.StartsWith("{");

            // The first non-special message after a clear becomes the reference block. Its
            // reported radio index anchors every later Winkeyer-to-radio index mapping.
            if (_winkeyerBufferBlock == 0 && special_message == false)
            {
                _winkeyerBufferBlock = block;
            }

            if (_winkeyerBufferCursor < _winkeyerBufferStr.Length)  //Queue a non-appending message and send it to the CWX class
            {
                int radio_buffer_index = GetRadioIndex(_winkeyerBufferCursor);
                // With no radio index yet (sync not reported) the message is neither tracked nor
                // sent to the radio.
                if (radio_buffer_index < 0)
                {
                    //No valid cursor
                    return;
                }

                //printable - go through the Overwrite and Insert process

                if (_winkeyerBufferOverwrite && special_message == false) // Overwrite mode (insert = false)
                {
                    // In overwrite mode the cursor sits one past the character being replaced, so
                    // writing starts at cursor - 1, clamped to 0.
                    int startIndex = Math.Max(_winkeyerBufferCursor - 1, 0);
                    int overwriteSpan = Math.Min(msg.Length, _winkeyerBufferStr.Length - startIndex);
                    int numberOfCharactersToOverWrite = overwriteSpan;
                    // The radio index is recomputed from startIndex, so the erase and the insert
                    // both target the character being replaced rather than the cursor.
                    radio_buffer_index = GetRadioIndex(startIndex);

                    //Subtract number replaced spaces - do not want to delete valid (non-space) characters
                    for (int i = 0; i < overwriteSpan; i++)
                    {
                        //Skip null characters
                        if (_winkeyerBufferStr[startIndex + i] == 0)
                        {
                            numberOfCharactersToOverWrite--;
                        }
                    }

                    // If there are characters to erase (0's don't count),
                    //place an erase request in the queue because the current characters will be overwritten.
                    if (numberOfCharactersToOverWrite > 0)
                    {
                        // Only real characters are erased in the radio buffer; replaced null
                        // placeholders were never sent there.
                        _cwx?.Erase(numberOfCharactersToOverWrite, radio_buffer_index);
                    }

                    // Caps the removal at the end of the string. Example: buffer "HELLO", cursor
                    // 3, message "XY": startIndex 2, two characters replaced, buffer "HEXYO",
                    // cursor 5.
                    int replacedChars = Math.Min(_winkeyerBufferStr.Length - startIndex, msg.Length);
                    
                    // replace that many characters with the message
                    //
                    // NOTE: Remove(startIndex, msg.Length) can overextend end-of winkeyerBufferString
                    // So replacedChars is the actual number we can replace.

                    if (replacedChars > 0)
                    {
                        _winkeyerBufferStr = _winkeyerBufferStr.Remove(startIndex, replacedChars);
                    }
                    
                    _winkeyerBufferStr = _winkeyerBufferStr.Insert(startIndex, msg);
                }
                else if (special_message == false)    // the cursor is in insert mode
                {
                    _winkeyerBufferStr = _winkeyerBufferStr.Insert(_winkeyerBufferCursor, msg);
                }

                // The message is recorded before it is handed to CWX, so the
                // MessageQueued/InsertQueued callback for this block can find it.
                lock (_queuedMessageDict)
                {
                    _queuedMessageDict.Add(block, msg);
                }
                // radio_buffer_index is the cursor position in insert mode or the overwrite start
                // in overwrite mode.
                _cwx?.Insert(radio_buffer_index, msg, block);

                if (special_message == false)
                {
                    _winkeyerBufferCursor += msg.Length;
                }
            }
            else //at the "end" of the Winkeyer buffer - just sending the message
            {
                lock (_queuedMessageDict)
                {
                    _queuedMessageDict.Add(block, msg);
                }
                // Cursor at or past the end: plain append. The buffer string grows only for
                // non-special messages.
                _cwx?.Send(msg, block);

                if (special_message == false)
                {
                    _winkeyerBufferStr += msg;
                    _winkeyerBufferCursor += msg.Length;
                }
            }
        }

        /// <summary>
        /// Calculates the index into the radio's CWX buffer based on a Winkeyer buffer index.
        /// </summary>
        /// <param name="winkey_index"></param>
        /// <returns></returns>
        private int GetRadioIndex(int winkey_index)
        {
            //No index to point into or buffers are out synchronization
            if (winkey_index < 0 || winkey_index > _winkeyerBufferStr.Length)
            {
                // winkey_index equal to the buffer length is allowed; it maps to the position just
                // after the last character.
                return -1;
            }

            //Not a valid _winkeyerBuffer
            if (_winkeyerBufferRadioIndex == INVALID_BUFFER_RADIO_INDEX)
            {
                // Stays invalid until MessageQueued or InsertQueued reports where the first block
                // landed in the radio buffer.
                return -1;
            }

            int radio_index = _winkeyerBufferRadioIndex;
            string winkeyer_buffer = _winkeyerBufferStr;

            // Null placeholders take up Winkeyer buffer positions but have no radio counterpart,
            // so only non-null characters advance the index. Example: buffer "AB\0\0C" with
            // _winkeyerBufferRadioIndex 40 gives GetRadioIndex(4) = 42 and GetRadioIndex(5) = 43.
            for (int i = 0; i < winkey_index; i++)
                if (winkeyer_buffer[i] != '\0') ++radio_index;

            return radio_index;
        }

        #endregion
    }
}
