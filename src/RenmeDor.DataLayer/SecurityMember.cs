namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A user or group that permissions name (table SecurityMembers), with the name it had when it
    /// was granted them.
    /// </summary>
    [Table("SecurityMembers")]
    public class SecurityMember : DataObject
    {
        [Column("MemberId", Key = true)] public int Id;
        [Column("MemberType", Key = true)] public SecurityMemberType MemberType;
        [Column("MemberName")] public string Name = string.Empty;

        /// <summary>
        /// A batch goes on when this member's job fails.
        /// </summary>
        public bool IgnoreTransactionError;

        /// <summary>
        /// Stores the member, or its new name when it is stored already.
        /// </summary>
        public override void Update()
        {
            ExecuteNonQuery("INSERT INTO SecurityMembers (MemberId, MemberType, MemberName) VALUES (?, ?, ?) ON CONFLICT (MemberId, MemberType) DO UPDATE SET MemberName = EXCLUDED.MemberName",
                Id, (int)MemberType, Name);
        }
    }
}
