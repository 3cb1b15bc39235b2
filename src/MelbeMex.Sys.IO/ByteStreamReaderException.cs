using System;

namespace MelbeMex.Sys.IO
{
    /// <summary>
    /// Thrown when a ByteStreamReader is asked for more bytes than remain.
    /// </summary>
    public class ByteStreamReaderException : Exception
    {
        public ByteStreamReaderException(string message) : base(message)
        {
        }
    }
}
