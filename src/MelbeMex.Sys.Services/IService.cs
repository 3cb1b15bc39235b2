using System;
using System.Collections;
using MelbeMex.Sys.Config;

namespace MelbeMex.Sys.Services
{
    /// <summary>
    /// Version details of a service or provider.
    /// </summary>
    public interface IVersion
    {
        string VersionNumber { get; }
        int MajorNumber { get; }
        int MinorNumber { get; }
        DateTime Date { get; }
    }

    /// <summary>
    /// A service loaded from the services file; enumerating it gives its providers.
    /// </summary>
    public interface IService : IVersion, IEnumerable, IDisposable
    {
        string Name { get; }
        void AddProvider(IProvider provider);
        void Initialise(string name, IConfigSection configSection);
    }

    /// <summary>
    /// A provider listed under a service in the services file.
    /// </summary>
    public interface IProvider : IVersion, IDisposable
    {
        string Name { get; }
        string Description { get; }
        void Initialise(string name, IConfigSection configSection);
    }

    /// <summary>
    /// Run once every service and provider has been initialised.
    /// </summary>
    public interface IRunnable
    {
        void Run();
    }
}
