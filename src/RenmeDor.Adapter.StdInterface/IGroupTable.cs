namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// What holds custom group items (a level's group table).
    /// </summary>
    public interface IGroupTable
    {
    }
}
