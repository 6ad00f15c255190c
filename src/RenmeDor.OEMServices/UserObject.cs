/*
 * Holds a user-defined cube object: the cube it belongs to (data source id, database and cube
 * name), its kind, its definition text and its owner. The full constructor copies every argument.
 * Unlike the other service objects here, it has no success or exception constructor.
 */
namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A user-defined cube object (such as a calculation) saved against a cube.
    /// </summary>
    public class UserObject : BaseState
    {
        public UserObject()
        {
        }

        public UserObject(int id, string name, string description, int dataSourceId, string databaseName, string cubeName,
            int objectType, string definition, int createdBy)
        {
            Id = id;
            Name = name;
            Description = description;
            DataSourceId = dataSourceId;
            DatabaseName = databaseName;
            CubeName = cubeName;
            ObjectType = objectType;
            Definition = definition;
            CreatedBy = createdBy;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public int DataSourceId { get; set; }

        public string DatabaseName { get; set; }

        public string CubeName { get; set; }

        /// <summary>
        /// Kept as a raw int; nothing here restricts its range.
        /// </summary>
        public int ObjectType { get; set; }

        public string Definition { get; set; }

        /// <summary>
        /// Owner's user id.
        /// </summary>
        public int CreatedBy { get; set; }
    }
}
