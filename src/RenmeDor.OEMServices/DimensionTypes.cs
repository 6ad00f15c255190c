namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Kind of a pivot table dimension.
    /// </summary>
    public enum DimensionTypes
    {
        Regular
    }
}
