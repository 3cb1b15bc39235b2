/*
 * Builds serial adapters that share a named MultiAccessCOMPortService looked up in the global
 * services list.
 */
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.Core.Services;

namespace MelbeMex.Transport.CE.Core.IO
{
    /// <summary>
    /// Summary description for MultiAccessCOMPortSerialIOFactory.
    /// </summary>
    public class MultiAccessCOMPortSerialIOFactory : ISerialIOFactory
    {
        MultiAccessCOMPortService comPortService;
        public ISerialIO Create(IConfigSection configSection, object context)
        {
            string comPortServiceName = configSection["MultiAccessCOMPortService", string.Empty];
            // If the MultiAccessCOMPortService key is missing or empty, or names no service of
            // that type, an adapter with a null service is returned instead of an error.
            if (comPortServiceName != null && comPortServiceName != string.Empty)
            {
                comPortService = ServicesList.Instance[comPortServiceName] as MultiAccessCOMPortService;
                if (comPortService != null)
                {
                    return new MultiAccesesSerialIO(comPortService);
                }
            }
            return new MultiAccesesSerialIO(null);
        }
    }
}
