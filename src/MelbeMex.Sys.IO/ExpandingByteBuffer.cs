using System;

namespace MelbeMex.Sys.IO
{
    /// <summary>
    /// A byte buffer that grows as bytes are added.
    /// </summary>
    public class ExpandingByteBuffer
    {
        private byte[] _buffer;
        private int _length;

        public ExpandingByteBuffer(int size)
        {
            _buffer = new byte[size];
        }

        public void Add(byte b)
        {
            if (_length == _buffer.Length)
            {
                Array.Resize(ref _buffer, _buffer.Length * 2 + 1);
            }
            _buffer[_length++] = b;
        }

        public void Reset()
        {
            _length = 0;
        }

        /// <summary>
        /// A copy of the bytes added since the last Reset.
        /// </summary>
        public byte[] TrimmedBuffer
        {
            get
            {
                byte[] trimmed = new byte[_length];
                Array.Copy(_buffer, trimmed, _length);
                return trimmed;
            }
        }
    }
}
