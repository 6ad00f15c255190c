using System;
using System.Data.OleDb;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A permission of one member (user or role) on one catalog object (table ObjectPolicies),
    /// identified by ObjectId and MemberId (catalog objects share one id space).
    /// Permission holds one bit a right: Read 1, Execute 2, Export 4, Write 8, Write2 16, Delete 32.
    /// </summary>
    [Table("ObjectPolicies")]
    public class ObjectPolicy : DataObject
    {
        [Column("ObjectId", Key = true)] public int ObjectId;
        [Column("ObjectType")] public string ObjectType = string.Empty;
        [Column("MemberId", Key = true)] public int MemberId;
        [Column("MemberType")] public SecurityMemberType MemberType;
        [Column("Permission")] public int Permission;

        /// <summary>
        /// Inserts the policy; an ObjectType left empty is that of the catalog object with ObjectId.
        /// </summary>
        public override void Insert()
        {
            if (string.IsNullOrEmpty(ObjectType))
            {
                ObjectType = Convert.ToString(ExecuteScalar(
                    "SELECT 'Folder' FROM Folders WHERE FolderId = ? UNION ALL SELECT 'Report' FROM Reports WHERE ReportId = ? " +
                    "UNION ALL SELECT 'DataSource' FROM DataSources WHERE DataSrcId = ? UNION ALL SELECT 'Shortcut' FROM Shortcuts WHERE ShortcutId = ? " +
                    "UNION ALL SELECT 'FolderShortcut' FROM FolderShortcuts WHERE FolderShortcutId = ?", ObjectId, ObjectId, ObjectId, ObjectId, ObjectId));
            }
            base.Insert();
        }

        /// <summary>
        /// The member's policies on objects of the type and on folders: ObjectType, ObjectId, Permission.
        /// </summary>
        public OleDbDataReader GetMemberPermissionsByType(int memberId, Type type)
        {
            return CreateCommand("SELECT ObjectType, ObjectId, Permission FROM ObjectPolicies WHERE MemberId = ? AND (ObjectType = ? OR ObjectType = 'Folder')", memberId, type.Name).ExecuteReader();
        }

        public static void DecodePermission(int permission, out PermissionState read, out PermissionState execute, out PermissionState export, out PermissionState write, out PermissionState write2, out PermissionState delete)
        {
            read = Decode(permission, 1);
            execute = Decode(permission, 2);
            export = Decode(permission, 4);
            write = Decode(permission, 8);
            write2 = Decode(permission, 16);
            delete = Decode(permission, 32);
        }

        private static PermissionState Decode(int permission, int bit)
        {
            return (permission & bit) != 0 ? PermissionState.Yes : PermissionState.No;
        }

        /// <summary>
        /// The where clause of the policies a Delete job removes; empty: the policy itself.
        /// </summary>
        public string CustomCriteria = string.Empty;

        public override void Delete()
        {
            if (string.IsNullOrEmpty(CustomCriteria))
            {
                base.Delete();
            }
            else
            {
                CustomDelete(CustomCriteria);
            }
        }

        /// <summary>
        /// Writes the policy's permission, inserting the policy when it is not stored yet.
        /// </summary>
        public override void Update()
        {
            if (ExecuteNonQuery("UPDATE ObjectPolicies SET Permission = ? WHERE ObjectId = ? AND MemberId = ? AND MemberType = ?", Permission, ObjectId, MemberId, (int)MemberType) == 0)
            {
                Insert();
            }
        }

        /// <summary>
        /// The policies the where clause selects, each with the name of its member: MemberName (a
        /// user's), RoleName (a role's or group's) and CompanyName (the role's company); users first.
        /// </summary>
        public new OleDbDataReader ExecuteReader(string where)
        {
            return CreateCommand("SELECT * FROM (SELECT p.ObjectId, p.ObjectType, p.MemberId, p.MemberType, p.Permission, COALESCE(u.UserName, s.MemberName, '') AS MemberName, " +
                "COALESCE(r.RoleName, s.MemberName, '') AS RoleName, COALESCE(c.CompanyName, '') AS CompanyName FROM ObjectPolicies p " +
                "LEFT JOIN Profiles u ON p.MemberType = 0 AND u.UserId = p.MemberId LEFT JOIN Roles r ON p.MemberType = 2 AND r.RoleId = p.MemberId " +
                "LEFT JOIN Companies c ON c.CompanyId = r.CompanyId LEFT JOIN SecurityMembers s ON s.MemberId = p.MemberId AND s.MemberType = p.MemberType) policies WHERE " + where + " ORDER BY MemberType, MemberId").ExecuteReader();
        }

        /// <summary>
        /// The permission bits of the six rights (Yes sets a bit).
        /// </summary>
        public void EncodePermission(PermissionState read, PermissionState execute, PermissionState export, PermissionState write, PermissionState write2, PermissionState delete)
        {
            Permission = (read == PermissionState.Yes ? 1 : 0) | (execute == PermissionState.Yes ? 2 : 0) | (export == PermissionState.Yes ? 4 : 0)
                | (write == PermissionState.Yes ? 8 : 0) | (write2 == PermissionState.Yes ? 16 : 0) | (delete == PermissionState.Yes ? 32 : 0);
        }
    }
}
