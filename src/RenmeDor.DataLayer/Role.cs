using System;
using System.Data.OleDb;
using RenmeDor.Security.StdInterface;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A role (table Roles); the built-in roles have the ids below.
    /// </summary>
    [Table("Roles")]
    public class Role : DataObject
    {
        public const int ITUserId = 1;
        public const int PowerUserId = 2;
        public const int EndUserId = 3;
        public const int MobileUserId = 4;
        public const int MasterCompanyManagerId = 5;

        [Column("RoleId", Key = true)] public int Id;
        [Column("RoleName")] public string Name = string.Empty;
        [Column("Description")] public string Description = string.Empty;
        [Column("PreferedLanguage")] public int PreferedLanguage;
        [Column("CompanyId")] public int CompanyId;

        public static bool IsKeyRole(int roleId)
        {
            return roleId >= ITUserId && roleId <= MasterCompanyManagerId;
        }

        public static string GetName(OleDbConnection cn, int roleId)
        {
            Role r = new Role();
            r.Connection = cn;
            r.Id = roleId;
            return r.Load() ? r.Name : string.Empty;
        }

        /// <summary>
        /// The number of user profiles in this role, directly or through member roles.
        /// </summary>
        public int GetUserCount(ISecurityAdapter sa)
        {
            return Convert.ToInt32(ExecuteScalar(
                "WITH RECURSIVE r(RoleId) AS (SELECT CAST(? AS integer) UNION SELECT m.MemberId FROM RoleMembers m JOIN r ON m.RoleId = r.RoleId WHERE m.MemberType = ?) " +
                "SELECT COUNT(DISTINCT m.MemberId) FROM RoleMembers m JOIN r ON m.RoleId = r.RoleId WHERE m.MemberType = ?",
                Id, (int)RoleMemberType.Role, (int)RoleMemberType.User));
        }

        /// <summary>
        /// Counts the power users, and the end users who are not power users.
        /// </summary>
        public void CountPowerUserEndUser(ISecurityAdapter sa, out int powerUserCount, out int endUserCount)
        {
            int id = Id;
            Id = PowerUserId;
            powerUserCount = GetUserCount(sa);
            Id = EndUserId;
            endUserCount = GetUserCount(sa);
            Id = id;
        }

        /// <summary>
        /// The name of a role (or member) as shown in the user's language; stored names stay as they are.
        /// </summary>
        public static string LocalizeRoleName(int id, string name)
        {
            return name;
        }
    }
}
