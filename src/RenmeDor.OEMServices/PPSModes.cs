namespace RenmeDor.OEMServices
{
    /// <summary>
    /// PerformancePoint mode of a report instance.
    /// </summary>
    public enum PPSModes
    {
        None
    }
}
