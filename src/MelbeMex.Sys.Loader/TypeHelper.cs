using System;
using MelbeMex.Sys.Config;

namespace MelbeMex.Sys.Loader
{
    /// <summary>
    /// Creates the classes that the services file names ("Namespace.Class, Assembly").
    /// </summary>
    public class TypeHelper
    {
        /// <summary>
        /// An instance of the class named by the setting, or null when the setting is missing;
        /// a class that cannot be loaded throws TypeLoadException with its name.
        /// </summary>
        public static object CreateConfiguredInstance(IConfigSection section, string key)
        {
            string className = section[key, (string)null];
            if (className == null)
                return null;
            return CreateInstance(className);
        }

        public static object CreateInstance(string className)
        {
            Type type = Type.GetType(className, false);
            if (type == null)
                throw new TypeLoadException(string.Format("Unable to load class {0}", className));
            return Activator.CreateInstance(type);
        }
    }
}
