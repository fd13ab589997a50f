// Stand-in for FlexLib's CWX: the radio's CW text buffer kept in memory and keyed out one character at a time
// at the radio's CW speed, raising CharSent for each; {...} commands in the text are not keyed. Its settings and
// twelve macros are kept in memory.
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace Flex.Smoothlake.FlexLib
{
    public class CWX : ObservableModel
    {
        private readonly StringBuilder _buffer = new StringBuilder();
        private readonly string[] _macros = Enumerable.Repeat("", 12).ToArray();
        private readonly Radio _radio;
        private readonly Timer _timer;
        private int _next;          // buffer index of the next character to key
        private bool _keying;

        public event Action<int, int> MessageQueued;    // (block, buffer index of its first character)
        public event Action<int, int> InsertQueued;     // (block, buffer index it was inserted at)
        public event Action<int, int> EraseSent;        // (first, last buffer index erased)
        public event Action<int> CharSent;              // (buffer index sent)

        internal CWX(Radio radio)
        {
            _radio = radio;
            _timer = new Timer(_ => KeyNext());
            radio.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Radio.CWSpeed)) Raise(nameof(Speed)); };
        }

        public int Delay { get => Get<int>(); set => Set(value); }
        public bool QskEnabled { get => Get<bool>(); set => Set(value); }

        // The buffer keys at the radio's CW speed (WPM)
        public int Speed { get => _radio.CWSpeed; set => _radio.CWSpeed = value; }

        public string[] Macros
        {
            get { lock (_macros) return (string[])_macros.Clone(); }
        }

        public void SetMacro(int index, string text)
        {
            lock (_macros)
            {
                if (_macros[index] == text) return;
                _macros[index] = text;
            }
            Raise(nameof(Macros));
        }

        // Macro n (1..12, as F1..F12) followed by a space, queued under block 0, which no caller's message uses
        public void SendMacro(int macro) => Send(Macros[macro - 1] + " ", 0);

        // The transmit slice's frequency in MHz, 0 without one
        public double getTXFrequency() => _radio.TransmitSlice?.Freq ?? 0;

        // One character of PARIS timing (10 dot lengths of 1200/WPM ms), at no less than 5 WPM
        private int CharMilliseconds => 12000 / Math.Max(Speed, 5);

        public void Send(string message, int block)
        {
            int index;
            lock (_buffer)
            {
                index = _buffer.Length;
                _buffer.Append(message);
            }
            MessageQueued?.Invoke(block, index);
            StartKeying();
        }

        public void Insert(int index, string message, int block)
        {
            lock (_buffer)
            {
                index = Math.Clamp(index, _next, _buffer.Length);
                _buffer.Insert(index, message);
            }
            InsertQueued?.Invoke(block, index);
            StartKeying();
        }

        // Erases count characters from index, or from the end of the buffer when no index is given
        public void Erase(int count, int index = -1)
        {
            lock (_buffer)
            {
                if (index < 0) index = _buffer.Length - count;
                index = Math.Max(index, _next);
                count = Math.Min(count, _buffer.Length - index);
                if (count <= 0) return;
                _buffer.Remove(index, count);
            }
            EraseSent?.Invoke(index, index + count - 1);
        }

        public void ClearBuffer()
        {
            lock (_buffer)
            {
                _buffer.Clear();
                _next = 0;
            }
        }

        private void StartKeying()
        {
            lock (_buffer)
            {
                if (_keying) return;
                _keying = true;
            }
            _timer.Change(CharMilliseconds, Timeout.Infinite);
        }

        private void KeyNext()
        {
            int index;
            lock (_buffer)
            {
                while (_next < _buffer.Length && _buffer[_next] == '{')
                {
                    int end = _buffer.ToString().IndexOf('}', _next);
                    _next = end < 0 ? _buffer.Length : end + 1;
                }
                if (_next >= _buffer.Length)
                {
                    _keying = false;
                    return;
                }
                index = _next++;
            }
            CharSent?.Invoke(index);
            _timer.Change(CharMilliseconds, Timeout.Infinite);
        }
    }
}
