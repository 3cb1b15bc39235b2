using System.Collections.Generic;

namespace MelbeMex.Sys.Services
{
    /// <summary>
    /// The services of the program, found by the name they were loaded under.
    /// </summary>
    public class ServicesList
    {
        private static readonly ServicesList _instance = new ServicesList();
        private readonly Dictionary<string, IService> _services = new Dictionary<string, IService>();

        public static ServicesList Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The named service, or null when none is loaded under that name.
        /// </summary>
        public IService this[string name]
        {
            get
            {
                lock (_services)
                {
                    IService service;
                    _services.TryGetValue(name, out service);
                    return service;
                }
            }
        }

        public void Add(string name, IService service)
        {
            lock (_services)
            {
                _services[name] = service;
            }
        }

        public void Remove(string name)
        {
            lock (_services)
            {
                _services.Remove(name);
            }
        }
    }
}
