using System;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Loader;
using System.Threading;
using MelbeMex.Transport.CE.Core.IO;
using log4net;

namespace MelbeMex.Transport.CE.Core.Services
{
  /// <summary>
  /// Joins a configured remote serial stream to a local virtual COM port, retrying setup every ten
  /// seconds until both ends and the forwarder exist.
  /// </summary>
  public class ComPortForwarder : IProvider
  {
    private string _name;
    private ISerialIO _inStream;

    private IConfigSection _configSection;

    private VirtualComPort _virtualPort;
    private ISerialIO _virtualStream;

    private SerialForwarder _streamForwarder;

    private Timer _timer;
    private ILog _log = LogManager.GetLogger(typeof(ComPortForwarder));


    #region IProvider Members

    public string Description
    {
      get { return @"Forwards a remote port to a virtual port"; }
    }
    public void Initialise(string name, IConfigSection configSection)
    {
      _name = name;
      _configSection = configSection;
      Initialise();
    }

    public string Name
    {
      get { return _name; }
    }

    #endregion

    #region IDisposable Members

    /// <summary>
    /// A pending setup retry is stopped first. The forwarder is disposed next so it stops using
    /// the streams before they close; the virtual stream goes before the virtual port it sits on.
    /// </summary>
    public void Dispose()
    {
      if (_timer != null)
      {
        _timer.Dispose();
      }
      if (_streamForwarder != null)
      {
        _streamForwarder.Dispose();
        _streamForwarder = null;
      }
      if (null != _virtualStream)
      {
        _virtualStream.Dispose();
        _virtualStream = null;
      }
      if (_virtualPort != null)
      {
        _virtualPort.Dispose();
        _virtualPort = null;
      }
      if (null != _inStream)
      {
        _inStream.Dispose();
        _inStream = null;
      }
    }

    #endregion

    #region IVersion Members

    public string VersionNumber
    {
      get { return string.Format("{0}.{1}", MajorNumber, MinorNumber); }
    }

    public int MajorNumber
    {
      get { return GetType().Assembly.GetName().Version.Major; }
    }

    public int MinorNumber
    {
      get { return GetType().Assembly.GetName().Version.Minor; }
    }

    public DateTime Date
    {
      get
      {
        string fileName = GetType().Assembly.ManifestModule.FullyQualifiedName;

        System.IO.FileInfo file = new System.IO.FileInfo(fileName);
        return file.CreationTime;
      }
    }
    #endregion

    /// <summary>
    /// Each step is skipped once its object exists, so a retry only rebuilds what failed earlier.
    /// </summary>
    private void Initialise()
    {
      try
      {
        if (_inStream == null)
        {
          // create the COM port
          IConfigSection streamConfigSection = _configSection.GetConfigSection("Stream");
          ISerialIOFactory factory = TypeHelper.CreateConfiguredInstance(streamConfigSection, "ClassName") as ISerialIOFactory;
          _inStream = factory.Create(streamConfigSection, this);
        }

        if (_virtualStream == null)
        {
          // create the Virtual COM port
          ISerialIOFactory factory = TypeHelper.CreateConfiguredInstance(_configSection, "FactoryClassName") as ISerialIOFactory;

          try
          {
            IConfigSection virtualSection = _configSection.GetConfigSection("VirtualPort");
            // Port number defaults to 5, and the default name is built from it, e.g. "Virtual COM
            // 5 Port".
            int port = virtualSection["PortNumber", 5];
            string portName = virtualSection["PortName", string.Format("Virtual COM {0} Port", port)];
            _virtualPort = new VirtualComPort(port, portName);
            _virtualStream = factory.Create(virtualSection, this);
          }
          catch (Exception ex)
          {
            _log.Error("Unable to create Virtual port", ex);
            // Partly built virtual objects are released here so the next retry starts both from
            // null together.
            if (null != _virtualStream)
            {
              _virtualStream.Dispose();
              _virtualStream = null;
            }
            if (_virtualPort != null)
            {
              _virtualPort.Dispose();
              _virtualPort = null;
            }
            throw ex;
          }
        }

        // Forwarder is made only when both streams exist, and only once.
        if (_streamForwarder == null && _inStream != null && _virtualStream != null)
        {
          // create a forwarder between the two
          _streamForwarder = new SerialForwarder(_inStream, _virtualStream);
          new SerialForwarder(_virtualStream, _inStream);
        }
      }
      catch (Exception ex)
      {
        _log.ErrorFormat("Error creating forwarder for port {0}, retry in 10 seconds - {1}", _name, ex.Message);
        // One-shot timer: a due time of 10000 ms with an infinite period fires a single retry,
        // which makes a new timer if it fails again.
        _timer = new Timer(RetryInitialise, null, 10000, Timeout.Infinite);
      }
    }
    private void RetryInitialise(object state)
    {
      _timer.Dispose();
      Initialise();
    }
  }
}
