/*
 * Carries a data package through the OEM web methods as a BaseState, so a result holds either the
 * package's properties or the error of the call. StorageType and RealtimeMode stay plain integers,
 * while PackageType uses the DataPackageType enum.
 */
using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A data package (imported tables offered as a cube).
    /// </summary>
    public class DataPackage : BaseState
    {
        public DataPackage()
        {
        }

        /// <summary>
        /// Copies each argument into the property of the same name; the implicit BaseState
        /// constructor sets Success to true.
        /// </summary>
        public DataPackage(int id, string name, string description, DataPackageType packageType, int storageType,
            int realtimeMode, DateTime lastProcessedDate, DateTime creationDate, DateTime modifiedDate, int createdBy,
            int modifiedBy)
        {
            Id = id;
            Name = name;
            Description = description;
            PackageType = packageType;
            StorageType = storageType;
            RealtimeMode = realtimeMode;
            LastProcessedDate = lastProcessedDate;
            CreationDate = creationDate;
            ModifiedDate = modifiedDate;
            CreatedBy = createdBy;
            ModifiedBy = modifiedBy;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public DataPackageType PackageType { get; set; }

        public int StorageType { get; set; }

        public int RealtimeMode { get; set; }

        public DateTime LastProcessedDate { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Owner's user id.
        /// </summary>
        public int CreatedBy { get; set; }

        public int ModifiedBy { get; set; }
    }
}
