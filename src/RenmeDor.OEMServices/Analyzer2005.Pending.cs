using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Members of Analyzer2005 whose files are not yet in the build; they leave with those files.
    /// </summary>
    public partial class Analyzer2005
    {
        private Type GetDataLayerType(CatalogItemType itemType)
        {
            throw new NotImplementedException();
        }

        public CatalogItem FindCatalogItemById(SecurityContext context, int id)
        {
            throw new NotImplementedException();
        }
    }
}
