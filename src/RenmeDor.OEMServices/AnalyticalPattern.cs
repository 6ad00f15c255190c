/*
 * Carries one analytical pattern saved against a cube to and from the OEM web methods, and as a
 * BaseState it also tells whether the call that produced it succeeded. The parameterless and full
 * constructors give a successful object, and the exception constructor gives a failed one that
 * holds the error text.
 */
using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// An analytical pattern saved against a cube.
    /// </summary>
    public class AnalyticalPattern : BaseState
    {
        public AnalyticalPattern()
        {
        }

        /// <summary>
        /// Builds a failed result: BaseState sets Success to false and copies the exception's
        /// message, source and stack trace, while every pattern property keeps its default.
        /// </summary>
        public AnalyticalPattern(Exception e)
            : base(e)
        {
        }

        /// <summary>
        /// Copies each argument into the property of the same name; the implicit parameterless
        /// BaseState constructor sets Success to true.
        /// </summary>
        public AnalyticalPattern(int id, string name, string description, int dataSourceId, string databaseName,
            string cubeName, int createdBy, int companyId, bool individual, bool isMeasure, bool isPublic, int folderId)
        {
            Id = id;
            Name = name;
            Description = description;
            DataSourceId = dataSourceId;
            DatabaseName = databaseName;
            CubeName = cubeName;
            CreatedBy = createdBy;
            CompanyId = companyId;
            Individual = individual;
            IsMeasure = isMeasure;
            IsPublic = isPublic;
            FolderId = folderId;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public int DataSourceId { get; set; }

        public string DatabaseName { get; set; }

        public string CubeName { get; set; }

        /// <summary>
        /// Owner's user id.
        /// </summary>
        public int CreatedBy { get; set; }

        public int CompanyId { get; set; }

        public bool Individual { get; set; }

        public bool IsMeasure { get; set; }

        public bool IsPublic { get; set; }

        /// <summary>
        /// Display folder of the pattern.
        /// </summary>
        public int FolderId { get; set; }
    }
}
