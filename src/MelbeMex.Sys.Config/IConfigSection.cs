using System.Xml;

namespace MelbeMex.Sys.Config
{
    /// <summary>
    /// A section of the services file: typed settings, child sections and a custom node.
    /// </summary>
    public interface IConfigSection
    {
        /// <summary>
        /// The section's name; null for a section that is not in the file.
        /// </summary>
        string Key { get; }

        /// <summary>
        /// The section's "Custom" element, or null.
        /// </summary>
        XmlNode CustomNode { get; }

        string this[string key, string defaultValue] { get; }
        int this[string key, int defaultValue] { get; }
        bool this[string key, bool defaultValue] { get; }

        /// <summary>
        /// The named child section; a missing one comes back empty, with a null Key.
        /// </summary>
        IConfigSection GetConfigSection(string name);

        /// <summary>
        /// An instance of the class the setting names, or null when the setting is missing.
        /// </summary>
        object CreateInstance(string key);
    }
}
