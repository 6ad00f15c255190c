namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Kind of a catalog item; the names are the ObjectType names of the permission rows.
    /// </summary>
    public enum CatalogItemType
    {
        Folder,
        Report,
        DataSource,
        Shortcut,
        FolderShortcut,
        Bookmark
    }
}
