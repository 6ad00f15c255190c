using System.Collections;
using System.Collections.Generic;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A level of a cube query dimension (a measure, for the Measures dimension).
    /// </summary>
    public interface IMdxLevel
    {
        string Name { get; }
        string Caption { get; }

        /// <summary>
        /// For a level of the Measures dimension: a measure of the cube or one a calculated member
        /// defines, rather than a calculation of the query.
        /// </summary>
        bool IsRealMeasure { get; }

        /// <summary>
        /// The calculated member that defines the measure, or null.
        /// </summary>
        IMdxCreateMember LinkedCreateMember { get; }

        IMdxDimension Dimension { get; }

        /// <summary>
        /// The custom groups of members defined on the level, in order.
        /// </summary>
        IList<IGroupItem> GroupItems { get; }

        /// <summary>
        /// The level's custom groups by name.
        /// </summary>
        Hashtable GroupHashes { get; }

        /// <summary>
        /// The unique name ([Measures].[Sales Amount] …).
        /// </summary>
        string FullName { get; }
    }
}
