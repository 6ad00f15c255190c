using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Web.UI;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A catalog object that carries permissions (ObjectPolicies rows keyed by its id and type).
    /// </summary>
    public abstract class SecurityObject : DataObject
    {
        public bool BlobIgnored;

        public abstract int ObjectId { get; }

        /// <summary>
        /// The folder that holds the object, whose permissions it inherits.
        /// </summary>
        public abstract int ParentFolderId { get; }

        public string ObjectType
        {
            get { return GetType().Name; }
        }

        /// <summary>
        /// The object's own permissions: Triplet(member id, SecurityMemberType, permission bits).
        /// </summary>
        public IEnumerable GetPermissions()
        {
            List<Triplet> list = new List<Triplet>();
            using (OleDbDataReader r = CreateCommand("SELECT MemberId, MemberType, Permission FROM ObjectPolicies WHERE ObjectId = ? AND ObjectType = ?", ObjectId, ObjectType).ExecuteReader())
            {
                while (r.Read())
                {
                    list.Add(new Triplet(r.GetInt32(0), (SecurityMemberType)r.GetInt32(1), r.GetInt32(2)));
                }
            }
            return list;
        }

        /// <summary>
        /// Copies this object's permissions to the object of the same type with id newId.
        /// </summary>
        public void ClonePermissions(int newId)
        {
            ExecuteNonQuery("INSERT INTO ObjectPolicies (ObjectId, ObjectType, MemberId, MemberType, Permission) SELECT ?, ObjectType, MemberId, MemberType, Permission FROM ObjectPolicies WHERE ObjectId = ? AND ObjectType = ?", newId, ObjectId, ObjectType);
        }
    }
}
