using System;
using MelbeMex.Sys.Config;

namespace MelbeMex.Sys.IO.Serial
{
    public delegate void SerialIORxHandler(ISerialIO sender, byte[] data);
    public delegate void SerialIOErrorHandler(ISerialIO sender, Exception ex);

    /// <summary>
    /// A byte stream to a device: received bytes go to RxHandler, failures to ErrorHandler.
    /// </summary>
    public interface ISerialIO : IDisposable
    {
        SerialIORxHandler RxHandler { get; set; }
        SerialIOErrorHandler ErrorHandler { get; set; }
        void TxBytes(byte[] data);
    }

    /// <summary>
    /// Creates the stream that a config section describes; context is the caller.
    /// </summary>
    public interface ISerialIOFactory
    {
        ISerialIO Create(IConfigSection configSection, object context);
    }
}
