// Stand-in for FlexLib's CWX: the radio's CW text buffer kept in memory. Characters are keyed out by the
// device only, so CharSent is raised only by a radio that transmits.
using System;
using System.Text;

namespace Flex.Smoothlake.FlexLib
{
    public class CWX
    {
        private readonly StringBuilder _buffer = new StringBuilder();

        public event Action<int, int> MessageQueued;    // (block, buffer index of its first character)
        public event Action<int, int> InsertQueued;     // (block, buffer index it was inserted at)
        public event Action<int, int> EraseSent;        // (first, last buffer index erased)
        public event Action<int> CharSent;              // (buffer index sent)

        public void Send(string message, int block)
        {
            int index;
            lock (_buffer)
            {
                index = _buffer.Length;
                _buffer.Append(message);
            }
            MessageQueued?.Invoke(block, index);
        }

        public void Insert(int index, string message, int block)
        {
            lock (_buffer)
            {
                index = Math.Clamp(index, 0, _buffer.Length);
                _buffer.Insert(index, message);
            }
            InsertQueued?.Invoke(block, index);
        }

        // Erases count characters from index, or from the end of the buffer when no index is given
        public void Erase(int count, int index = -1)
        {
            lock (_buffer)
            {
                if (index < 0) index = _buffer.Length - count;
                index = Math.Max(index, 0);
                count = Math.Min(count, _buffer.Length - index);
                if (count <= 0) return;
                _buffer.Remove(index, count);
            }
            EraseSent?.Invoke(index, index + count - 1);
        }

        public void ClearBuffer()
        {
            lock (_buffer) _buffer.Clear();
        }
    }
}
