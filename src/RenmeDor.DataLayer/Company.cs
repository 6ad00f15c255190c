using System;
using System.Data.OleDb;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A tenant company (table Companies); the master company is never limited.
    /// </summary>
    [Table("Companies")]
    public class Company : DataObject
    {
        public const int MasterId = 0;

        [Column("CompanyId", Key = true)] public int Id;
        [Column("CompanyName")] public string Name = string.Empty;
        [Column("Description")] public string Description = string.Empty;
        [Column("ConcurrentUserLimit")] public int ConcurrentUserLimit;
        [Column("AdminEmail")] public string AdminEmail = string.Empty;
        [Column("Threshold")] public int Threshold;

        public static string GetCompanyName(OleDbConnection cn, int id)
        {
            Company c = new Company();
            c.Connection = cn;
            c.Id = id;
            return c.Load() ? c.Name : string.Empty;
        }

        public void NotifyThreshold()
        {
            throw new NotImplementedException();
        }

        public int AvailableConcurrentNumber(int total, bool includeMaster)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Inserts the company with its company folder, created by that user.
        /// </summary>
        public void CreateCompany(UserProfile creator)
        {
            Insert();
            Folder folder = new Folder();
            folder.Connection = Connection;
            folder.Id = Guid.NewGuid().ToString().GetHashCode();
            folder.Name = Name;
            folder.Description = Description;
            folder.ParentId = Folder.PublicRootId;
            folder.OwnerId = creator.Id;
            folder.ModifiedId = creator.Id;
            folder.CompanyId = Id;
            folder.Inherited = false;
            folder.Insert();
        }
    }
}
