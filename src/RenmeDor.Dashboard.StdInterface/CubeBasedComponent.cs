using System.Collections.Generic;
using RenmeDor.Adapter.StdInterface;

namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// A component that reads a cube.
    /// </summary>
    public class CubeBasedComponent : DashboardComponent
    {
        public List<IMdxDimension> Filters = new List<IMdxDimension>();
    }
}
