namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A mail message drafted from a dashboard, with the snapshot it carries.
    /// </summary>
    public class Message
    {
        public object Snapshot;
    }
}
