using System;
using System.Xml.Serialization;
using RenmeDor.UniversalData.Adapter;

namespace RenmeDor
{
    /// <summary>
    /// A kind of data-package source registered on the site: its id, name, category ("file",
    /// "relational" or "webservice"), icon and adapter class.
    /// </summary>
    public class UniversalDataRegistry
    {
        public string Id;
        public string Name;
        public string Type;
        public string Icon;

        [XmlIgnore]
        public Type AdapterType;

        public UniversalDataRegistry()
        {
        }

        public UniversalDataRegistry(string id, string name, string type, string icon, Type adapterType)
        {
            Id = id;
            Name = name;
            Type = type;
            Icon = icon;
            AdapterType = adapterType;
        }

        /// <summary>
        /// A new adapter of this kind.
        /// </summary>
        public BaseAdapter GetAdapter()
        {
            return (BaseAdapter)Activator.CreateInstance(AdapterType);
        }
    }
}
