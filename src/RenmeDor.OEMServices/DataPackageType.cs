namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Kind of a data package, as stored in the PackageType column.
    /// </summary>
    public enum DataPackageType
    {
        Standard
    }
}
