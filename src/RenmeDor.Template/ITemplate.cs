using RenmeDor.Adapter.StdInterface;

namespace RenmeDor.Template
{
    /// <summary>
    /// A report template's settings page as the template services see it: the report it builds
    /// into, the cube it reads and the session keys of the catalog's drill selection.
    /// </summary>
    public interface ITemplate
    {
        string ContainerId { get; }
        int DataSourceId { get; }
        string DatabaseName { get; }
        string CubeName { get; }
        CubeSchema Schema { get; }
        string CubesKey { get; }
        string InfoKey { get; }
    }
}
