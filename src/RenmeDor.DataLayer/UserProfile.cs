using System;
using System.Collections;
using System.Data.OleDb;
using RenmeDor.Security.StdInterface;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A user's profile (table Profiles), found by the sign-in name.
    /// </summary>
    [Table("Profiles")]
    public class UserProfile : DataObject
    {
        [Column("UserId", Key = true)] public int Id;
        [Column("UserName")] public string UserName = string.Empty;
        [Column("EMailAddr")] public string EMail = string.Empty;
        [Column("PerferedLanguage")] public int PreferedLanguage;
        [Column("RowsPerPage")] public int RowsPerPage;
        [Column("SeperationType")] public int SeperationType;
        [Column("RefreshRate")] public int RefreshRate;
        [Column("DefaultHomePage")] public UserHomePage DefaultHomePage;
        [Column("SendMessage")] public bool SendMessage;
        [Column("CurrentFormat")] public int CurrentFormat;
        [Column("CompanyId")] public int CompanyId;
        [Column("DefaultReportId")] public int DefaultReportId = -1;
        [Column("SwitchTopBanner")] public bool SwitchTopBanner;
        [Column("Description")] public string Description = string.Empty;

        public ISecurityAdapter SecurityAdapter;

        /// <summary>
        /// The name of the profile's company; it follows CompanyId, so setting it changes nothing.
        /// </summary>
        public string Company
        {
            get { return RenmeDor.DataLayer.Company.GetCompanyName(Connection, CompanyId); }
            set { }
        }

        public bool IsITUser
        {
            get { return IsInRole(Role.ITUserId); }
        }

        public bool IsPowerUser
        {
            get { return IsInRole(Role.PowerUserId); }
        }

        public bool IsInRole(int roleId)
        {
            return GetRoles(true).Contains(roleId);
        }

        /// <summary>
        /// Loads the profile whose UserName is this object's UserName.
        /// </summary>
        public bool LoadByUserName()
        {
            using (OleDbDataReader r = CreateCommand("SELECT UserId FROM Profiles WHERE UserName = ?", UserName).ExecuteReader())
            {
                if (!r.Read())
                {
                    return false;
                }
                Id = r.GetInt32(0);
            }
            return Load();
        }

        /// <summary>
        /// Inserts the profile and makes it a member of the given role.
        /// </summary>
        public void CreateProfile(int roleId)
        {
            CreateProfile(new int[] { roleId });
        }

        public void CreateProfile(int[] roleIds)
        {
            Insert();
            foreach (int roleId in roleIds)
            {
                ExecuteNonQuery("INSERT INTO RoleMembers (RoleId, MemberId, MemberType) VALUES (?, ?, ?)", roleId, Id, (int)RoleMemberType.User);
            }
        }

        public ArrayList GetRoles()
        {
            return GetRoles(false);
        }

        /// <summary>
        /// The ids of the roles the profile is a member of; with inherited, also the roles
        /// those roles are members of.
        /// </summary>
        public ArrayList GetRoles(bool inherited)
        {
            ArrayList roles = new ArrayList();
            ArrayList pending = new ArrayList { Id };
            RoleMemberType memberType = RoleMemberType.User;
            // A cached profile is shared by its user's sessions, which each set Connection to their own:
            // the roles are read on a connection of this call's own.
            using (OleDbConnection cn = new OleDbConnection(Connection.ConnectionString))
            {
                cn.Open();
                while (pending.Count > 0)
                {
                    ArrayList next = new ArrayList();
                    foreach (int memberId in pending)
                    {
                        using (OleDbCommand cmd = new OleDbCommand("SELECT RoleId FROM RoleMembers WHERE MemberId = ? AND MemberType = ?", cn))
                        {
                            cmd.Parameters.AddWithValue("?", memberId);
                            cmd.Parameters.AddWithValue("?", (int)memberType);
                            using (OleDbDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    int roleId = r.GetInt32(0);
                                    if (!roles.Contains(roleId))
                                    {
                                        roles.Add(roleId);
                                        next.Add(roleId);
                                    }
                                }
                            }
                        }
                    }
                    pending = inherited ? next : new ArrayList();
                    memberType = RoleMemberType.Role;
                }
            }
            return roles;
        }

        // The personal preferences (UserPreference.aspx).
        [Column("ChartDefaultFont")] public string ChartDefaultFont = string.Empty;
        [Column("ReportFontSize")] public int ReportFontSize;
        [Column("MobileSwitchSheet")] public int MobileSwitchSheet;
        [Column("ExportOptions")] public string ExportOptions = string.Empty;
        [Column("AutoSaveRepeat")] public int AutoSaveRepeat;
        [Column("CsvDelimeter")] public string CsvDelimeter = ",";
        [Column("CsvQualifier")] public string CsvQualifier = "\"";
        [Column("CsvColumnHeader")] public bool CsvColumnHeader = true;
        [Column("CsvColumnHierarchy")] public bool CsvColumnHierarchy;
        [Column("CsvRowHierarchy")] public bool CsvRowHierarchy;
        [Column("CsvCellHierarchy")] public bool CsvCellHierarchy;
    }
}
