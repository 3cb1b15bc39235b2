using System;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;

namespace MelbeMex.Transport.CE.Core.Services
{
  /// <summary>
  /// base class for constructing providers, as ServiceBase is for services
  /// </summary>
  public abstract class ProviderBase : IProvider
  {
    protected string _name;

    /// <summary>
    /// the name the provider was loaded under
    /// </summary>
    public virtual string Name
    {
      get { return _name; }
    }

    public virtual string Description
    {
      get { return _name; }
    }

    public virtual void Initialise(string name, IConfigSection configSection)
    {
      _name = name;
    }

    public virtual void Dispose()
    {
    }

    public virtual string VersionNumber
    {
      get { return string.Format("{0}.{1}", MajorNumber, MinorNumber); }
    }

    public virtual int MajorNumber
    {
      get { return GetType().Assembly.GetName().Version.Major; }
    }

    public virtual int MinorNumber
    {
      get { return GetType().Assembly.GetName().Version.Minor; }
    }

    /// <summary>
    /// the creation time of the file holding the provider's assembly
    /// </summary>
    public virtual DateTime Date
    {
      get { return new System.IO.FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime; }
    }
  }
}
