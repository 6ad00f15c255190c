using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// The permission bits one user, group or role holds on a catalog object.
    /// </summary>
    public class ObjectPermission : BaseState
    {
        public ObjectPermission()
        {
        }

        public ObjectPermission(Exception e)
            : base(e)
        {
        }

        public ObjectPermission(int objectId, int memberId, RenmeDor.DataLayer.SecurityMemberType memberType)
        {
            ObjectId = objectId;
            MemberId = memberId;
            MemberType = memberType;
        }

        public int ObjectId { get; set; }

        public int MemberId { get; set; }

        public RenmeDor.DataLayer.SecurityMemberType MemberType { get; set; }

        /// <summary>
        /// Encoded permission bits, as stored in the object policy.
        /// </summary>
        public int Permission { get; set; }
    }
}
