namespace RenmeDor.WebUI.Common
{
    /// <summary>
    /// How a measure's values are shown.
    /// </summary>
    public enum DisplayFormat
    {
        Number,
        Currency,
        Percentage
    }
}
