/*
 * Carries one saved bookmark of a report through the OEM web methods, together with the BaseState
 * success or error of the call that made it.
 */
using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A bookmark (saved state) of a report.
    /// </summary>
    public class Bookmark : BaseState
    {
        public Bookmark()
        {
        }

        /// <summary>
        /// Copies each argument into the property of the same name; the implicit BaseState
        /// constructor marks the result as successful.
        /// </summary>
        public Bookmark(int id, string name, string description, int reportId, int createdBy, bool isPublic,
            DateTime lastExecute)
        {
            Id = id;
            Name = name;
            Description = description;
            ReportId = reportId;
            CreatedBy = createdBy;
            IsPublic = isPublic;
            LastExecute = lastExecute;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public int ReportId { get; set; }

        /// <summary>
        /// Owner's user id.
        /// </summary>
        public int CreatedBy { get; set; }

        public bool IsPublic { get; set; }

        public DateTime LastExecute { get; set; }
    }
}
