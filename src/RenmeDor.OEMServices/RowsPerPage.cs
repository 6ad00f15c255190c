namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Rows shown per page: 15, 30 or 50.
    /// </summary>
    public enum RowsPerPage
    {
        Fifteen,
        Thirty,
        Fifty
    }
}
