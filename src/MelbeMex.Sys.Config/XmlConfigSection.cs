using System.Xml;
using MelbeMex.Sys.Loader;

namespace MelbeMex.Sys.Config
{
    /// <summary>
    /// A config section read from an XML element: its attributes are the settings, its child
    /// elements the child sections, and its child element "Custom" the custom node.
    /// </summary>
    public class XmlConfigSection : IConfigSection
    {
        private readonly XmlElement _element;

        public XmlConfigSection(XmlElement element)
        {
            _element = element;
        }

        public string Key
        {
            get { return _element == null ? null : _element.Name; }
        }

        public XmlNode CustomNode
        {
            get { return _element == null ? null : _element["Custom"]; }
        }

        private string GetValue(string key)
        {
            if (_element == null || !_element.HasAttribute(key))
                return null;
            return _element.GetAttribute(key);
        }

        public string this[string key, string defaultValue]
        {
            get
            {
                string value = GetValue(key);
                return value == null ? defaultValue : value;
            }
        }

        public int this[string key, int defaultValue]
        {
            get
            {
                string value = GetValue(key);
                return value == null ? defaultValue : int.Parse(value);
            }
        }

        public bool this[string key, bool defaultValue]
        {
            get
            {
                string value = GetValue(key);
                return value == null ? defaultValue : bool.Parse(value);
            }
        }

        public IConfigSection GetConfigSection(string name)
        {
            return new XmlConfigSection(_element == null ? null : _element[name]);
        }

        public object CreateInstance(string key)
        {
            return TypeHelper.CreateConfiguredInstance(this, key);
        }
    }
}
