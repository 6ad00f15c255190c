namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Kind of a subscription, as stored in the SubscriptionType column.
    /// </summary>
    public enum SubscriptionType
    {
        Standard,
        DataDriven
    }
}
