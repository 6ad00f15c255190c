/*
 * Maps table UserObjects to a data object keyed by ObjectId.
 */
namespace RenmeDor.DataLayer
{
    [Table("UserObjects")]
    public class UserObject : DataObject
    {
        [Column("ObjectId", Key = true)] public int Id;
    }
}
