namespace RenmeDor.OEMServices
{
    /// <summary>
    /// What a BinaryData value holds.
    /// </summary>
    public enum BinaryDataType
    {
        Bytes,
        String
    }
}
