namespace RenmeDor.DataLayer
{
    [Table("Subscriptions")]
    public class Subscription : DataObject
    {
        [Column("SubscriptionId", Key = true)] public int Id;
    }
}
