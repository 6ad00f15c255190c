namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Kind of a catalog item. Data is what InheritParentPermissions names a data source; it is a value
    /// of its own, so the names stay unique for ToString and XML.
    /// </summary>
    public enum CatalogItemType
    {
        Folder,
        Report,
        DataSource,
        Shortcut,
        FolderShortcut,
        Bookmark,
        Data
    }
}
