namespace RenmeDor
{
    /// <summary>
    /// Contract of the user control that edits a report grid's own styles.
    /// </summary>
    public abstract class ASCustomStyles : BaseUserControl
    {
    }
}
