using System;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A registered data source adapter: its type name prefix ("yukon" for Analysis Services
    /// 2005 and later) and the schema reader type it allocates.
    /// </summary>
    public class AdapterRegistry
    {
        private readonly Type readerType;

        public AdapterRegistry(string typenamePrefix, Type readerType)
        {
            TypenamePrefix = typenamePrefix;
            this.readerType = readerType;
        }

        public string TypenamePrefix { get; private set; }

        /// <summary>
        /// A new schema reader of the adapter.
        /// </summary>
        public ISchemaReader AllocSchemaReader()
        {
            return (ISchemaReader)Activator.CreateInstance(readerType);
        }
    }
}
