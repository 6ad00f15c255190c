namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A member of a role (table RoleMembers).
    /// </summary>
    [Table("RoleMembers")]
    public class RoleMember : DataObject
    {
        [Column("RoleId", Key = true)] public int RoleId;
        [Column("MemberId", Key = true)] public int MemberId;
        [Column("MemberType", Key = true)] public RoleMemberType MemberType;
    }
}
