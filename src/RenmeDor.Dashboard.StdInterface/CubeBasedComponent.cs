namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// A component that reads a cube.
    /// </summary>
    public class CubeBasedComponent : DashboardComponent
    {
    }
}
