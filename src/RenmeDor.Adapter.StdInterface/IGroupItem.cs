using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A custom group of members on a level of a query dimension.
    /// </summary>
    public interface IGroupItem
    {
        int Id { get; set; }
        string Name { get; set; }
        string Caption { get; set; }
        bool Visible { get; set; }
        IGroupTable Owner { get; set; }
        IMdxLevel Level { get; set; }

        /// <summary>
        /// The unique names of the members the group stood for when it was last computed.
        /// </summary>
        IList RuntimeMembers { get; }

        /// <summary>
        /// Throws when the name cannot stand for a member of the level.
        /// </summary>
        void ValidateName(IDbConnection cn);

        /// <summary>
        /// Throws when the group stands for no member of the cube.
        /// </summary>
        void Validate(IDbConnection cn);

        void ReloadMembers(IDbConnection cn);

        /// <summary>
        /// The members the group stands for: unique name and caption.
        /// </summary>
        List<KeyValuePair<string, string>> ListMembers(IDbConnection cn);
    }
}
