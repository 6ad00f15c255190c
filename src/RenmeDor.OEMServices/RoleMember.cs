using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A user or group that belongs to a role.
    /// </summary>
    public class RoleMember : BaseState
    {
        public RoleMember()
        {
        }

        public RoleMember(Exception e)
            : base(e)
        {
        }

        public int RoleId { get; set; }

        public int MemberId { get; set; }

        public RenmeDor.DataLayer.RoleMemberType MemberType { get; set; }
    }
}
