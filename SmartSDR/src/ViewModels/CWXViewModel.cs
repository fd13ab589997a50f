/*
 * Connects the CW panel to the radio's CWX object. Assigning RadioViewModel fetches the CWX,
 * copies its delay, speed, QSK flag and twelve macros into backing fields, and subscribes to its
 * events. Later radio-side changes come in through CWX_PropertyChanged and update only the backing
 * fields. UI-side setters write to the CWX and also raise change notifications. Send, SendMacro
 * and Clear drive the radio's CWX and the local FlexCW keyer side by side, so local sidetone and
 * the remote audio stream stay in step with what the radio transmits.
 */
using System.Collections.Generic;
using FlexCW;

using Flex.UiWpfFramework.Mvvm;
using Flex.Smoothlake.FlexLib;

namespace SmartSDR.ViewModels
{

    /// <summary>
    /// CWXViewModel class - handles CWX panel property changes.
    /// This is the initial code to deal with setting properties in the CW Panel.
    /// </summary>
    public class CWXViewModel : ObservableObject
    {
        #region Properties

        /// <summary>
        /// Stays null until RadioViewModel is set to a view model whose radio returns a non-null
        /// CWX. Delay, Speed, QskEnabled, getTXFrequency and the MacroN setters dereference it
        /// without a null check, so they must not be used before then.
        /// </summary>
        private Flex.Smoothlake.FlexLib.CWX _cwx;
        /// <summary>
        /// Setting the same instance again does nothing. A new instance whose Radio is null, or
        /// whose radio has no CWX, leaves the previous _cwx and its subscriptions as they were.
        /// </summary>
        public RadioViewModel RadioViewModel
        {
            get { return _radioViewModel; }
            set 
            {
                if (_radioViewModel != value)
                {
                    _radioViewModel = value;
                    Radio radio = _radioViewModel?.Radio;

                    if (radio != null)
                    {
                        _cwx = radio.GetCWX();

                        if (_cwx != null)
                            CWXReady();
                    }
                }
            }
        }

        /// <summary>
        /// Adds to _amuList. CWXReady replaces that list with a new empty one, so any view model
        /// added before the CWX is ready is not kept.
        /// </summary>
        public void AddAMU(AMUViewModel amuViewModel)
        {
            _amuList.Add(amuViewModel);
        }

        #endregion

        public CWXViewModel() { }

        #region CWX event handling

        /// <summary>
        /// Fills the backing fields directly, not through the public setters, so the values just
        /// read are not written back to the radio. Unlike the Speed case in CWX_PropertyChanged,
        /// this initial sync does not set CWKeyer.WPM.
        /// </summary>
        private void CWXReady()
        {
            _delay = _cwx.Delay;
            RaisePropertyChanged("Delay");

            _speed = _cwx.Speed;
            RaisePropertyChanged("Speed");

            _qskEnabled = _cwx.QskEnabled;
            RaisePropertyChanged("QskEnabled");

            UpdateMacros();

            _cwx.PropertyChanged += CWX_PropertyChanged;
            _cwx.MessageQueued += CWX_MessageQueued;
            _cwx.CharSent += CWX_CharSent;
            _cwx.EraseSent += CWX_EraseSent;

            _amuList = new List<AMUViewModel>();
        }

        /// <summary>
        /// Runs when the radio reports a change. Like CWXReady, it writes backing fields instead of
        /// setters, which keeps a radio update from being echoed back to the CWX. Property names
        /// not listed in the switch are ignored.
        /// </summary>
        private void CWX_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_cwx == null)
                return;

            switch (e.PropertyName)
            {
                case "Delay":
                    _delay = _cwx.Delay;
                    RaisePropertyChanged("Delay");
                    break;

                case "Macros":
                    UpdateMacros();
                    break;

                // Speed is the one radio-side change that is also pushed to the local FlexCW
                // keyer, so local keyer timing follows a speed change made elsewhere.
                case "Speed":
                    _speed = _cwx.Speed;

                    CWKeyer.WPM = _speed;
                    RaisePropertyChanged("Speed");
                    break;

                case "QskEnabled":
                    _qskEnabled = _cwx.QskEnabled;
                    RaisePropertyChanged("QskEnabled");
                    break;
            }
        }

        /// <summary>
        /// These three handlers keep no state. They pass the radio's queue, sent-character and
        /// erase notifications straight to static AMUViewModel methods.
        /// </summary>
        private void CWX_MessageQueued(int block, int radio_index)
        {
            AMUViewModel.UpdateResponse(block, radio_index);
        }

        private void CWX_CharSent(int index)
        {
            AMUViewModel.UpdateSent(index);
        }

        private void CWX_EraseSent(int start, int stop)
        {
            AMUViewModel.EraseSent(start, stop);
        }

        #endregion

        #region Private Properties

        private RadioViewModel _radioViewModel;
        private List<AMUViewModel> _amuList = new List<AMUViewModel>();
        private int _delay;
        private int _speed;
        private bool _qskEnabled;
        /// <summary>
        /// Local-only flag. Its setter never touches the CWX.
        /// </summary>
        private bool _live;

        private string _macro1;
        private string _macro2;
        private string _macro3;
        private string _macro4;
        private string _macro5;
        private string _macro6;
        private string _macro7;
        private string _macro8;
        private string _macro9;
        private string _macro10;
        private string _macro11;
        private string _macro12;

        private bool _setupOpen = false;
        #endregion

        /// <summary>
        /// Sends a changed value to the radio before raising the notification. The radio may later
        /// echo it through CWX_PropertyChanged, and that update then finds the field already equal.
        /// </summary>
        public int Delay
        {
            get { return _delay; }
            set
            {
                if (_delay != value)
                {
                    _delay = value;
                    _cwx.Delay = _delay;
                    RaisePropertyChanged("Delay");
                }
            }
        }

        /// <summary>
        /// Besides the radio, a change also updates the shared FlexCW keyer speed and returns focus
        /// to the AMU.
        /// </summary>
        public int Speed
        {
            get { return _speed; }
            set
            {
                if (_speed != value)
                {
                    _speed = value;
                    _cwx.Speed = _speed;
                    RaisePropertyChanged("Speed");

                    // Update the global CWKeyer Speed in FlexCW CWKeyer
                    CWKeyer.WPM = _speed;

                    // this is used to put the focus back in the AMU so up and down arrow will work again
                    AMU.RefocusOnLatestAMU();
                }
            }
        }

        public bool QskEnabled
        {
            get { return _qskEnabled; }
            set
            {
                if (_qskEnabled != value)
                {
                    _qskEnabled = value;
                    _cwx.QskEnabled = _qskEnabled;
                    RaisePropertyChanged("QskEnabled");
                }
            }
        }
            
        /// <summary>
        /// Only raises the notification and refocuses the AMU. Nothing in this class reads _live.
        /// </summary>
        public bool Live
        {
            get { return _live; }
            set
            {
                if (_live != value)
                {
                    _live = value;
                    RaisePropertyChanged("Live");
                    // this is used to put the focus back in the AMU so up and down arrow will work again
                    AMU.RefocusOnLatestAMU();
                }
            }
        }

        public void SendAMU()
        {
            AMU.SendAMU();
        }

        public double getTXFrequency()
        {
            return _cwx.getTXFrequency();
        }

        /// <summary>
        /// Does nothing until the CWX exists. The text always goes to the radio first, and the
        /// local keyer gets the same string only when the Opus stream has remote RX on.
        /// </summary>
        public void Send(string s, int block)
        {
            if (_cwx == null)
                return;

            _cwx.Send(s, block);
            // If remote rx is on, broadcast the keyer via opus
            if(_radioViewModel != null && _radioViewModel.OpusStreamViewModel != null && _radioViewModel.OpusStreamViewModel.RemoteRxOn)
            {
                FlexCW.CWXKeyer.AddString(s);
            }
        }

        /// <summary>
        /// The macro number follows GetMacro's 1-based numbering. For example, SendMacro(3) queues
        /// _macro3 plus a trailing space on the local keyer. A null macro field or an out-of-range
        /// number gives just " ", because concatenating null yields an empty string.
        /// </summary>
        public void SendMacro(int macro)
        {
            if (_cwx == null)
                return;
            _cwx.SendMacro(macro);
            // If remote rx is on, broadcast the keyer via opus
            if (_radioViewModel != null && _radioViewModel.OpusStreamViewModel != null && _radioViewModel.OpusStreamViewModel.RemoteRxOn)
            {
                FlexCW.CWXKeyer.AddString(GetMacro(macro) + " ");
            }
        }

        /// <summary>
        /// Silently ignored before the CWX exists.
        /// </summary>
        public void Erase(int chars)
        {
            if (_cwx != null)
                _cwx.Erase(chars);
        }

        /// <summary>
        /// Stops sending both on the radio, by clearing its buffer, and locally. The local tone
        /// queue is emptied first, so the unkey item enqueued last is the only item left and the
        /// local key is guaranteed to end up released.
        /// </summary>
        public void Clear()
        {
            if (_cwx == null)
                return;
            _cwx.ClearBuffer();
            CWKeyer.ToneQueueClear();
            CWKeyer.ToneEnqueue(new CWToneItem(false, 0));   // unkey always at stop - Also behaves as a stop!!!!
        }

        /// <summary>
        /// True when the local FlexCW tone queue holds no items, including the trailing unkey item
        /// Clear adds.
        /// </summary>
        public bool CWToneQueueIsEmpty()
        {
            return CWKeyer.ToneQueueCount() == 0;
        }

        /// <summary>
        /// Each MacroN setter writes CWX slot N-1, so slots are 0-based: Macro1 uses slot 0 and
        /// Macro12 uses slot 11. GetMacro, by contrast, takes the 1-based number.
        /// </summary>
        public string Macro1
        {
            get { return _macro1; }
            set
            {
                if (_macro1 != value)
                {
                    _macro1 = value;
                    _cwx.SetMacro(0, _macro1);
                    RaisePropertyChanged("Macro1");
                }
            }
        }

        public string Macro2
        {
            get { return _macro2; }
            set
            {
                if (_macro2 != value)
                {
                    _macro2 = value;
                    _cwx.SetMacro(1, _macro2);
                    RaisePropertyChanged("Macro2");
                }
            }
        }

        public string Macro3
        {
            get { return _macro3; }
            set
            {
                if (_macro3 != value)
                {
                    _macro3 = value;
                    _cwx.SetMacro(2, _macro3);
                    RaisePropertyChanged("Macro3");
                }
            }
        }

        public string Macro4
        {
            get { return _macro4; }
            set
            {
                if (_macro4 != value)
                {
                    _macro4 = value;
                    _cwx.SetMacro(3, _macro4);
                    RaisePropertyChanged("Macro4");
                }
            }
        }

        public string Macro5
        {
            get { return _macro5; }
            set
            {
                if (_macro5 != value)
                {
                    _macro5 = value;
                    _cwx.SetMacro(4, _macro5);
                    RaisePropertyChanged("Macro5");
                }
            }
        }

        public string Macro6
        {
            get { return _macro6; }
            set
            {
                if (_macro6 != value)
                {
                    _macro6 = value;
                    _cwx.SetMacro(5, _macro6);
                    RaisePropertyChanged("Macro6");
                }
            }
        }

        public string Macro7
        {
            get { return _macro7; }
            set
            {
                if (_macro7 != value)
                {
                    _macro7 = value;
                    _cwx.SetMacro(6, _macro7);
                    RaisePropertyChanged("Macro7");
                }
            }
        }

        public string Macro8
        {
            get { return _macro8; }
            set
            {
                if (_macro8 != value)
                {
                    _macro8 = value;
                    _cwx.SetMacro(7, _macro8);
                    RaisePropertyChanged("Macro8");
                }
            }
        }

        public string Macro9
        {
            get { return _macro9; }
            set
            {
                if (_macro9 != value)
                {
                    _macro9 = value;
                    _cwx.SetMacro(8, _macro9);
                    RaisePropertyChanged("Macro9");
                }
            }
        }

        public string Macro10
        {
            get { return _macro10; }
            set
            {
                if (_macro10 != value)
                {
                    _macro10 = value;
                    _cwx.SetMacro(9, _macro10);
                    RaisePropertyChanged("Macro10");
                }
            }
        }

        public string Macro11
        {
            get { return _macro11; }
            set
            {
                if (_macro11 != value)
                {
                    _macro11 = value;
                    _cwx.SetMacro(10, _macro11);
                    RaisePropertyChanged("Macro11");
                }
            }
        }

        public string Macro12
        {
            get { return _macro12; }
            set
            {
                if (_macro12 != value)
                {
                    _macro12 = value;
                    _cwx.SetMacro(11, _macro12);
                    RaisePropertyChanged("Macro12");
                }
            }
        }

        /// <summary>
        /// Maps a 1-based macro number to its cached text without asking the radio. Any number
        /// outside 1 to 12 returns an empty string.
        /// </summary>
        private string GetMacro(int index)
        {
            string result = "";
            switch (index)
            {
                case 1:
                    result = _macro1;
                    break;
                case 2:
                    result = _macro2;
                    break;
                case 3:
                    result = _macro3;
                    break;
                case 4:
                    result = _macro4;
                    break;
                case 5:
                    result = _macro5;
                    break;
                case 6:
                    result = _macro6;
                    break;
                case 7:
                    result = _macro7;
                    break;
                case 8:
                    result = _macro8;
                    break;
                case 9:
                    result = _macro9;
                    break;
                case 10:
                    result = _macro10;
                    break;
                case 11:
                    result = _macro11;
                    break;
                case 12:
                    result = _macro12;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Expects _cwx.Macros to hold at least twelve entries, since indexes 0 through 11 are read
        /// unconditionally. A shorter array throws. Only changed slots are updated and notified,
        /// and the backing fields are written directly so nothing is sent back to the CWX.
        /// </summary>
        private void UpdateMacros()
        {
            string[] macros = _cwx.Macros;
            if (_macro1 != macros[0])
            {
                _macro1 = macros[0];
                RaisePropertyChanged("Macro1");
            }
            if (_macro2 != macros[1])
            {
                _macro2 = macros[1];
                RaisePropertyChanged("Macro2");
            }
            if (_macro3 != macros[2])
            {
                _macro3 = macros[2];
                RaisePropertyChanged("Macro3");
            }
            if (_macro4 != macros[3])
            {
                _macro4 = macros[3];
                RaisePropertyChanged("Macro4");
            }
            if (_macro5 != macros[4])
            {
                _macro5 = macros[4];
                RaisePropertyChanged("Macro5");
            }
            if (_macro6 != macros[5])
            {
                _macro6 = macros[5];
                RaisePropertyChanged("Macro6");
            }
            if (_macro7 != macros[6])
            {
                _macro7 = macros[6];
                RaisePropertyChanged("Macro7");
            }
            if (_macro8 != macros[7])
            {
                _macro8 = macros[7];
                RaisePropertyChanged("Macro8");
            }
            if (_macro9 != macros[8])
            {
                _macro9 = macros[8];
                RaisePropertyChanged("Macro9");
            }
            if (_macro10 != macros[9])
            {
                _macro10 = macros[9];
                RaisePropertyChanged("Macro10");
            }
            if (_macro11 != macros[10])
            {
                _macro11 = macros[10];
                RaisePropertyChanged("Macro11");
            }
            if (_macro12 != macros[11])
            {
                _macro12 = macros[11];
                RaisePropertyChanged("Macro12");
            }
        }

        #region Setting for changing the AMU Font via the Menu

        /// <summary>
        /// Plain UI flag with change notification. The CWX is not involved.
        /// </summary>
        public bool SetupOpen
        {
            get { return _setupOpen; }
            set
            {
                if(_setupOpen != value)
                {
                    _setupOpen = value;
                    RaisePropertyChanged("SetupOpen");
                }
            }
        }
        #endregion
    }
}
