using System;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// What an entry of a custom group names.
    /// </summary>
    public enum SpecializedMemberType
    {
        Member,
        Group
    }

    /// <summary>
    /// An entry of a custom group: a cube member (Name is its unique name) or another group of the
    /// level (Name is the group's name).
    /// </summary>
    [Serializable]
    public class SpecializedMember
    {
        public SpecializedMemberType MemberType;
        public string Name = string.Empty;
        public string Caption = string.Empty;
    }
}
