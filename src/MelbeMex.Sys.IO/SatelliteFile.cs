using System;
using System.IO;

namespace MelbeMex.Sys.IO
{
    /// <summary>
    /// Data files that live beside the program.
    /// </summary>
    public class SatelliteFile
    {
        /// <summary>
        /// A bare file name resolves to the program's folder; a rooted path is kept.
        /// </summary>
        public static string ResolveFileName(string fileName)
        {
            if (Path.IsPathRooted(fileName))
            {
                return fileName;
            }
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }
    }
}
