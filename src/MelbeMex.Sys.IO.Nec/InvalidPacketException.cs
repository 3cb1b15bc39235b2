using System;

namespace MelbeMex.Sys.IO.Nec
{
    /// <summary>
    /// Raised when received bytes do not form the packet being parsed.
    /// </summary>
    public class InvalidPacketException : ApplicationException
    {
        public InvalidPacketException(string message) : base(message)
        {
        }
    }
}
