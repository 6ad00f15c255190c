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

        public static void DecodePermission(int permission, ref PermissionState read, ref PermissionState execute, ref PermissionState export, ref PermissionState write, ref PermissionState write2, ref PermissionState delete)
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
    }
}
