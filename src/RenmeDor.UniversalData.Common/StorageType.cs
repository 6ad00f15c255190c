namespace RenmeDor.UniversalData.Common
{
    /// <summary>
    /// Where a package's data is kept: imported into its staging database, or read from the source.
    /// </summary>
    public enum StorageType
    {
        InMemory,
        External
    }
}
