using System.Collections;
using System.Collections.Generic;

namespace MelbeMex.Sys.Services
{
    /// <summary>
    /// The providers of a service in the order they were added, found by name.
    /// </summary>
    public class ProviderCollection : IEnumerable
    {
        private readonly List<IProvider> _providers = new List<IProvider>();

        public void Add(IProvider provider)
        {
            _providers.Add(provider);
        }

        /// <summary>
        /// The first provider of that name, or null.
        /// </summary>
        public IProvider this[string name]
        {
            get { return _providers.Find(delegate(IProvider p) { return p.Name == name; }); }
        }

        public bool ContainsProvider(string name)
        {
            return this[name] != null;
        }

        public IEnumerator GetEnumerator()
        {
            return _providers.GetEnumerator();
        }
    }
}
