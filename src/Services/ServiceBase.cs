using System;
using System.Collections.Generic;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Config;
using System.Collections;

namespace MelbeMex.Transport.CE.Core.Services
{
  /// <summary>
  /// base class for constructing services
  /// </summary>
  public abstract class ServiceBase : IService
  {
    /// <summary>
    /// Keyed by provider name; a second provider with the same name is ignored, not added.
    /// </summary>
    protected readonly Dictionary<string, IProvider> _providers = new Dictionary<string, IProvider>();
    protected string _name;

    #region IService Members

    /// <summary>
    /// retrieve the name of this service
    /// </summary>
    public virtual string Name
    {
      get { return _name; }
    }
    /// <summary>
    /// add a provider to this service
    /// </summary>
    /// <param name="provider"></param>
    public virtual void AddProvider(IProvider provider)
    {
      // Duplicate names are dropped silently, so the first provider registered under a name is the
      // one kept.
      if (!_providers.ContainsKey(provider.Name))
      {
        _providers.Add(provider.Name, provider);
      }
    }
    /// <summary>
    /// initialise this object
    /// </summary>
    /// <param name="name"></param>
    /// <param name="configSection"></param>
    public virtual void Initialise(string name, IConfigSection configSection)
    {
      this._name = name;
    }

    #endregion


    #region IDisposable Members
    /// <summary>
    /// dispose of all memory items owned by this service
    /// </summary>
    public virtual void Dispose()
    {
      // Only providers that implement IDisposable are disposed; the dictionary is cleared
      // afterwards, so the service can still be used while empty.
      foreach (IProvider provider in _providers.Values)
      {
        IDisposable disposable = provider as IDisposable;
        if (disposable != null)
          disposable.Dispose();
      }
      _providers.Clear();
    }

    #endregion

    #region IVersion Members
    /// <summary>
    /// retireve the version number of this dll
    /// </summary>
    public virtual string VersionNumber
    {
      get
      {
        return string.Format("{0}.{1}", MajorNumber, MinorNumber);
      }
    }
    /// <summary>
    /// retrieve the major number of this dll
    /// </summary>
    public virtual int MajorNumber
    {
      get { return GetType().Assembly.GetName().Version.Major; }
    }
    /// <summary>
    /// retrieve the minor number of this dll
    /// </summary>
    public virtual int MinorNumber
    {
      get { return GetType().Assembly.GetName().Version.Minor; }
    }
    /// <summary>
    /// retrieve the build date of this dll
    /// </summary>
    public virtual DateTime Date
    {
      get
      {
        // Returns the creation time of the assembly file on disk, which can differ from the build
        // time if the file was copied.
        string fileName = GetType().Assembly.ManifestModule.FullyQualifiedName;

        System.IO.FileInfo file = new System.IO.FileInfo(fileName);
        return file.CreationTime;
      }
    }
    #endregion

    #region IEnumerable Members
    /// <summary>
    /// return an enumerator for this object
    /// </summary>
    /// <returns></returns>
    public IEnumerator GetEnumerator()
    {
      return _providers.Values.GetEnumerator();
    }
    #endregion
  }
}
