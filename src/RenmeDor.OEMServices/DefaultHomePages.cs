namespace RenmeDor.OEMServices
{
    /// <summary>
    /// The page a user sees first.
    /// </summary>
    public enum DefaultHomePages
    {
        Dashboard,
        CatalogItems,
        CreateReport,
        DataSources
    }
}
