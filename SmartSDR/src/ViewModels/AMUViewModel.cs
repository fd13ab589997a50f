/*
 * Tracks one message sent through a CWXViewModel and follows each character as the radio
 * acknowledges, sends or erases it. Message and AddString register a numbered block in a static
 * table and pass it to CWXViewModel.Send. UpdateResponse expands a block into per-character
 * entries keyed by radio index, UpdateSent advances TXIndex, and EraseSent records the earliest
 * erased position in ClearPoint. The tables and block counter are static and shared by every
 * instance.
 */
using System.Collections.Generic;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    public class AMUViewModel : ObservableObject
    {
        /// <summary>
        /// One sent block: the owning view model, the message position of its first character and
        /// its character count.
        /// </summary>
        private class AMUHelper
        {
            public AMUViewModel AMUViewModel;
            public int CharPos;
            public int Length;

            public AMUHelper(AMUViewModel amu, int charpos, int len) { AMUViewModel = amu; CharPos = charpos; Length = len; }
        }

        /// <summary>
        /// Maps one radio character index back to a single character position in its owning
        /// message.
        /// </summary>
        private class AMUIndexHelper
        {
            public AMUViewModel AMUViewModel;
            public int CharPos;

            public AMUIndexHelper(AMUViewModel amu, int charpos) { AMUViewModel = amu; CharPos = charpos; }

        }

        public AMUViewModel(string s)
        {
            // Written to the field, not to Message, so constructing an instance sends nothing and
            // needs no CWXViewModel yet.
            _message = s;
            RaisePropertyChanged("Message");
        }

        CWXViewModel _cwxViewModel;
        public CWXViewModel CWXViewModel
        {
            get { return _cwxViewModel; }
            set { if (_cwxViewModel != value) { _cwxViewModel = value; RaisePropertyChanged("CWXViewModel"); } }
        }

        private bool _committed = false;
        public bool Committed
        {
            get { return _committed; }
            set { if (_committed != value) { _committed = value; RaisePropertyChanged("Committed"); } }
        }

        private bool _closing = false;
        public bool Closing
        {
            get { return _closing; }
            set { if (_closing != value) { _closing = value; RaisePropertyChanged("Closing"); } }
        }

        private string _message;
        public string Message
        {
            get { return _message; }
            set
            {
                if (_message != value)
                {
                    _message = value;
                    RaisePropertyChanged("Message");
                    // CWXViewModel must be set before this setter or AddString runs, since both
                    // call Send on it. The block covers positions 0 to the message length, so the
                    // appended space has no character entry.
                    var blockid = _nextBlock++;
                    _responseList.Add(blockid, new AMUHelper(this, 0, _message.Length));
                    CWXViewModel.Send(_message + " ", blockid);
                }
            }
        }

        public void AddString(string c)
        {
            // New text is registered at the old end of the message: adding " DE" to "CQ" records
            // CharPos 2 and Length 3.
            var index = _message.Length;
            _message += c;
            RaisePropertyChanged("Message");
            var blockid = _nextBlock++;
            _responseList.Add(blockid, new AMUHelper(this, index, c.Length));
            CWXViewModel.Send(c, blockid);
        }

        public bool RemoveLastCharacter()
        {

            if (_message.Length == 0)
                return false;

            // Characters before TXIndex have already gone out, so nothing is erased once all are
            // sent; the message text itself is not changed here.
            if (_txIndex >= _message.Length)
                return false;

            CWXViewModel.Erase(1);

            return true;
        }

        private static Dictionary<int, AMUIndexHelper> _charIndex = new Dictionary<int, AMUIndexHelper>();

        private static Dictionary<int, AMUHelper> _responseList = new Dictionary<int, AMUHelper>();

        /// <summary>
        /// Starts at 1 and is incremented for each block sent by any instance.
        /// </summary>
        private static int _nextBlock = 1;

        private double _freq = 0;
        public double Freq
        {
            get { return _freq; }
            set
            {
                if (_freq != value)
                {
                    _freq = value;
                    RaisePropertyChanged("Freq");
                }
            }
        }

        private string _time;
        public string Time
        {
            get { return _time; }
            set
            {
                if (_time != value)
                {
                    _time = value;
                    RaisePropertyChanged("Time");
                }
            }
        }

        private int _txIndex = 0;
        public int TXIndex
        {
            get { return _txIndex; }
            set { if (_txIndex != value) { _txIndex = value; RaisePropertyChanged("TXIndex"); } }
        }

        /// <summary>
        /// -1 means nothing in this message has been erased; otherwise the lowest erased character
        /// position.
        /// </summary>
        private int _clearPoint = -1;
        public int ClearPoint
        {
            get { return _clearPoint; }
            set { if (_clearPoint != value) { _clearPoint = value; RaisePropertyChanged("ClearPoint"); } }
        }

        private bool _clearHistory = false;
        public bool ClearHistory
        {
            get { return _clearHistory; }
            set { RaisePropertyChanged("ClearHistory"); }
        }

        public bool TXComplete()
        {
            return _txIndex == _message.Length;
        }

        public static bool UpdateResponse(int block, int radio_index)
        {
            if (!_responseList.ContainsKey(block))
                return false;

            var res = _responseList[block];

            if (res == null)
                return false;

            // A block takes consecutive radio indices: CharPos 5, Length 3 answered with
            // radio_index 100 maps 100, 101, 102 to positions 5, 6, 7. An existing entry at an
            // index is overwritten.
            for (int i = 0; i < res.Length; i++)
            {
                var ah = new AMUIndexHelper(res.AMUViewModel, res.CharPos + i);
                _charIndex[radio_index++] = ah;
            }

            return true;
        }

        public static bool UpdateSent(int radio_index)
        {
            if (!_charIndex.ContainsKey(radio_index))
                return false;

            // TXIndex becomes the count of characters sent: sending position 6 sets it to 7. The
            // entry is then removed, so each index counts once.
            _charIndex[radio_index].AMUViewModel.TXIndex = _charIndex[radio_index].CharPos + 1;

            _charIndex.Remove(radio_index);

            return true;
        }

        public static bool EraseSent(int start, int stop)
        {
            var ret = false;

            // The range is inclusive at both ends; the result is true only if at least one entry
            // was found.
            for (int i = start; i <= stop; i++)
            {
                if (_charIndex.ContainsKey(i))
                {
                    var amu = _charIndex[i].AMUViewModel;
                    // Keeps the smallest erased position, so erasing positions 7 and then 4 leaves
                    // ClearPoint at 4.
                    if (amu.ClearPoint == -1 || amu.ClearPoint > _charIndex[i].CharPos)
                        amu.ClearPoint = _charIndex[i].CharPos; 
                    _charIndex.Remove(i);
                    ret = true;
                }
            }

            return ret;
        }

    }
}
