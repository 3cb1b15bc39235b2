using System;
using System.Collections;
using System.Collections.Generic;

using MelbeMex.Sys.Services;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Loader;
using System.Threading;
using log4net;

namespace MelbeMex.Transport.CE.Core.Services
{
  /// <summary>
  /// creates a serial port listener for receive and display data
  /// </summary>
  public class PrinterService : IService
  {
    #region member vars

    private ILog _log = LogManager.GetLogger(typeof(PrinterService));

    private IConfigSection _streamSection;
    private ISerialIOFactory _factory;
    private ISerialIO _printerStream;

    private ProviderCollection _providers = new ProviderCollection();

    private Timer _timer;
    #endregion

    #region IService Members

    public void AddProvider(IProvider provider)
    {
      _providers.Add(provider);
    }

    /// <summary>
    /// Factory and configuration section are kept so that retries can rebuild the stream without
    /// the config.
    /// </summary>
    public void Initialise(string name, IConfigSection configSection)
    {
      _streamSection = configSection.GetConfigSection("Stream");
      _factory = TypeHelper.CreateConfiguredInstance(_streamSection, "ClassName") as ISerialIOFactory;
      CreateStream();
    }

    public string Name
    {
      get { return "Printer"; }
    }
    #endregion

    #region IVersion Members

    public string VersionNumber
    {
      get
      {
        return string.Format("{0}.{1}", MajorNumber, MinorNumber);
      }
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

    #region IEnumerable Members

    public IEnumerator GetEnumerator()
    {
      return _providers.GetEnumerator();
    }
    #endregion

    #region IDisposable Members

    /// <summary>
    /// A pending retry is stopped, and providers are disposed before the printer stream.
    /// </summary>
    public void Dispose()
    {
      if (_timer != null)
      {
        _timer.Dispose();
      }
      if (_providers != null)
      {
        foreach (IProvider provider in _providers)
        {
          if (provider != null)
            provider.Dispose();
        }
      }
      _providers = null;
      if (null != _printerStream)
      {
        _printerStream.Dispose();
        _printerStream = null;
      }
    }

    #endregion

    public void PrintDocument(PrintDocument document)
    {
      try
      {
        byte[] buffer = document.GetPrintData();
        // Failures, including a stream that has not been created yet, are logged and not thrown,
        // so callers get no sign that printing failed.
        _printerStream.TxBytes(buffer);
      }
      catch (Exception ex)
      {
        _log.Error("Error sending document to printer", ex);
      }
    }

    public void Print(byte[] data)
    {
      try
      {
        _printerStream.TxBytes(data);
      }
      catch (Exception ex)
      {
        _log.Error("Error sending data to printer", ex);
      }
    }

    private void CreateStream()
    {
      try
      {
        // Handlers are attached only after the create succeeds; a failure schedules one retry ten
        // seconds later, repeating until it works.
        _printerStream = _factory.Create(_streamSection, this);
        _printerStream.ErrorHandler = new SerialIOErrorHandler(PrinterSerialIOError);
        _printerStream.RxHandler = new SerialIORxHandler(PrinterSerialRx);
      }
      catch (Exception ex)
      {
        _log.ErrorFormat("Error creating Printer Service, will try again in 10 seconds. {0}", ex.Message);
        // Single-shot timer with an infinite period; RetryCreateStream disposes it before trying
        // again.
        _timer = new Timer(RetryCreateStream, null, 10000, Timeout.Infinite);
      }
    }
    private void RetryCreateStream(object state)
    {
      _timer.Dispose();
      CreateStream();
    }

    private void PrinterSerialIOError(ISerialIO sender, Exception ex)
    {
      _log.Error("IO Error reading Printer data", ex);
    }

    private void PrinterSerialRx(ISerialIO sender, byte[] data)
    {
      // Received printer data is only logged and then discarded.
      _log.Error("received data from Printer");
    }
  }
}
