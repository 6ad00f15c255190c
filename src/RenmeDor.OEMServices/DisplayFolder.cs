/*
 * Carries a folder of analytical patterns, with its parent, owner and company, as a BaseState
 * result of the OEM web methods.
 */
namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A folder that groups analytical patterns.
    /// </summary>
    public class DisplayFolder : BaseState
    {
        public DisplayFolder()
        {
        }

        /// <summary>
        /// Copies each argument into the property of the same name; Success is true through the
        /// implicit base constructor.
        /// </summary>
        public DisplayFolder(int id, string name, int parentId, int createdBy, int companyId)
        {
            Id = id;
            Name = name;
            ParentId = parentId;
            CreatedBy = createdBy;
            CompanyId = companyId;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public int ParentId { get; set; }

        /// <summary>
        /// Owner's user id.
        /// </summary>
        public int CreatedBy { get; set; }

        public int CompanyId { get; set; }
    }
}
