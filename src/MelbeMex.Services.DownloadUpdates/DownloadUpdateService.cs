using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.Core.Services;

namespace MelbeMex.Services.DownloadUpdates
{
    /// <summary>
    /// The "DownloadUpdates" service: holds one DownloadUpdateProvider per downloadable file
    /// ("WinCE", "NEC", "ShellConfig"), found by name.
    /// </summary>
    public class DownloadUpdateService : ServiceBase, IDownloadUpdateService
    {
        /// <summary>
        /// The provider of that name, or null when there is none.
        /// </summary>
        public IDownloadUpdateProvider this[string name]
        {
            get
            {
                IProvider provider;
                _providers.TryGetValue(name, out provider);
                return provider as IDownloadUpdateProvider;
            }
        }
    }
}
