using System;
using System.Threading;
using log4net;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Loader;

namespace MelbeMex.Transport.CE.Core.Services
{
  /// <summary>
  /// Owns one configured serial stream (section "Stream", its factory named by ClassName) and
  /// shares it with many clients: each sends through Send and hears what the port receives through
  /// OnReceived and OnError. A stream that cannot be created yet is retried every 10 seconds.
  /// </summary>
  public class MultiAccessCOMPortService : ServiceBase
  {
    private static readonly ILog _log = LogManager.GetLogger(typeof(MultiAccessCOMPortService));

    private IConfigSection _streamSection;
    private ISerialIOFactory _factory;
    private ISerialIO _stream;
    private Timer _timer;

    public event SerialIORxHandler OnReceived;
    public event SerialIOErrorHandler OnError;

    public override void Initialise(string name, IConfigSection configSection)
    {
      base.Initialise(name, configSection);
      _streamSection = configSection.GetConfigSection("Stream");
      _factory = TypeHelper.CreateConfiguredInstance(_streamSection, "ClassName") as ISerialIOFactory;
      CreateStream();
    }

    /// <summary>
    /// Sends through the shared stream; while it is not created yet the data is logged and dropped.
    /// </summary>
    public void Send(byte[] data)
    {
      ISerialIO stream = _stream;
      if (stream != null)
        stream.TxBytes(data);
      else
        _log.ErrorFormat("{0}: port not open, {1} bytes dropped", _name, data.Length);
    }

    private void CreateStream()
    {
      try
      {
        ISerialIO stream = _factory.Create(_streamSection, this);
        stream.RxHandler = new SerialIORxHandler(StreamRx);
        stream.ErrorHandler = new SerialIOErrorHandler(StreamError);
        _stream = stream;
      }
      catch (Exception ex)
      {
        _log.ErrorFormat("Error creating port of {0}, will try again in 10 seconds. {1}", _name, ex.Message);
        _timer = new Timer(RetryCreateStream, null, 10000, Timeout.Infinite);
      }
    }

    private void RetryCreateStream(object state)
    {
      _timer.Dispose();
      CreateStream();
    }

    private void StreamRx(ISerialIO sender, byte[] data)
    {
      SerialIORxHandler handler = OnReceived;
      if (handler != null)
        handler(sender, data);
    }

    private void StreamError(ISerialIO sender, Exception ex)
    {
      SerialIOErrorHandler handler = OnError;
      if (handler != null)
        handler(sender, ex);
    }

    public override void Dispose()
    {
      if (_timer != null)
        _timer.Dispose();
      if (_stream != null)
      {
        _stream.Dispose();
        _stream = null;
      }
      base.Dispose();
    }
  }
}
