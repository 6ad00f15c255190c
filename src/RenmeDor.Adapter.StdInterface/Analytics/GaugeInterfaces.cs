namespace RenmeDor.Adapter.StdInterface.Analytics
{
    /// <summary>
    /// An item of a gauge board.
    /// </summary>
    public interface IGaugeItem
    {
    }

    /// <summary>
    /// One value a gauge shows.
    /// </summary>
    public interface ISingleValue
    {
    }

    /// <summary>
    /// A status (range) of a gauge's value.
    /// </summary>
    public interface IStatusValue
    {
    }
}
