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

        public abstract int ObjectId { get; set; }

        /// <summary>
        /// True when the object takes its permissions from its folder rather than its own policies.
        /// </summary>
        public abstract bool IsInherited { get; }

        /// <summary>
        /// The folder that holds the object, whose permissions it inherits.
        /// </summary>
        public abstract int ParentFolderId { get; }

        public string ObjectType
        {
            get { return GetType().Name; }
        }

        /// <summary>
        /// A new data object of the catalog type of that name (Folder, Report, DataSource,
        /// Shortcut, FolderShortcut).
        /// </summary>
        public static SecurityObject Create(string typeName, int id, OleDbConnection cn)
        {
            SecurityObject obj = (SecurityObject)Activator.CreateInstance(Type.GetType(typeof(SecurityObject).Namespace + "." + typeName, true));
            obj.ObjectId = id;
            obj.Connection = cn;
            return obj;
        }

        /// <summary>
        /// The OR of the permission bits that the object's own policies give the user and the roles.
        /// </summary>
        public int GetPermissionBits(int userId, ArrayList roleIds)
        {
            int bits = 0;
            foreach (Triplet t in GetPermissions())
            {
                SecurityMemberType type = (SecurityMemberType)t.Second;
                if ((type == SecurityMemberType.User && (int)t.First == userId) || (type == SecurityMemberType.Role && roleIds.Contains(t.First)))
                {
                    bits |= (int)t.Third;
                }
            }
            return bits;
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

        /// <summary>
        /// Copies the object into the folder destFolderId for the owner newOwnerId (-1: the signed-in
        /// user), renamed when the name is taken there; the object then describes the copy.
        /// </summary>
        public virtual void CopyTo(int destFolderId, int newOwnerId, bool clonePermissions)
        {
            if (!Load())
            {
                throw new Exception("The object to copy does not exist.");
            }
            int newId = Guid.NewGuid().ToString().GetHashCode();
            if (clonePermissions)
            {
                ClonePermissions(newId);
            }
            ObjectId = newId;
            this["ParentId"] = destFolderId;
            this["OwnerId"] = newOwnerId == -1 ? UserSession.Current.Profile.Id : newOwnerId;
            this["CreateDate"] = this["LastModifiedDate"] = DateTime.Now;
            PreventDuplicateName();
            Insert();
        }

        /// <summary>
        /// Renames the object ("Name (2)", "Name (3)", ...) when its folder already holds one of the
        /// same name.
        /// </summary>
        public void PreventDuplicateName()
        {
            string name = (string)this["Name"];
            for (int i = 2; FindAll(new[] { "Name", "ParentId" }, this["Name"], this["ParentId"]).Count > 0; i++)
            {
                this["Name"] = string.Format("{0} ({1})", name, i);
            }
        }

        /// <summary>
        /// Writes the object back with the time of the change.
        /// </summary>
        public override void Update()
        {
            this["LastModifiedDate"] = DateTime.Now;
            base.Update();
        }

        /// <summary>
        /// The user id of the object's owner (the OwnerId column of its type).
        /// </summary>
        public int OwnerId
        {
            get { return (int)GetType().GetField("OwnerId").GetValue(this); }
        }
    }
}
