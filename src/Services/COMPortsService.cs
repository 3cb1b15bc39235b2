using System;
using System.Collections.Generic;
using System.Collections;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Transport.CE.API;

namespace MelbeMex.Transport.CE.Core.Services
{
  /// <summary>
  /// Registry of serial providers, looked up by provider name through the provider collection.
  /// </summary>
  public class COMPortsService : IService, ICOMPortsService
  {
    #region member vars
    private ProviderCollection _providers = new ProviderCollection();
    #endregion

    /// <summary>
    /// Returns null when the named provider is not an ISerialIO.
    /// </summary>
    public ISerialIO GetComPort(string name)
    {
      return _providers[name] as ISerialIO;
    }

    #region IService Members

    public void AddProvider(IProvider provider)
    {
      _providers.Add(provider);
    }

    /// <summary>
    /// Name and configuration are ignored; Name is always "COMPorts".
    /// </summary>
    public void Initialise(string name, IConfigSection configSection)
    {
    }

    public string Name
    {
      get { return "COMPorts"; }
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
    /// Collection is set to null afterwards, so calls that use it after Dispose will fail.
    /// </summary>
    public void Dispose()
    {
      if (_providers != null)
      {
        foreach (IProvider provider in _providers)
        {
          if (provider != null)
            provider.Dispose();
        }
      }
      _providers = null;
    }

    #endregion
  }
}
