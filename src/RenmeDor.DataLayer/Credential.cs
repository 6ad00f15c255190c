namespace RenmeDor.DataLayer
{
    /// <summary>
    /// The stored (encrypted) credential of a user, used by subscriptions (table Credentials).
    /// </summary>
    [Table("Credentials")]
    public class Credential : DataObject
    {
        [Column("UserId", Key = true)] public int Id;
        [Column("Definition")] public string Definition = string.Empty;
    }
}
