namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A row of the step list (table StepList), emptied when the system starts.
    /// </summary>
    [Table("StepList")]
    public class StepItem : DataObject
    {
        [Column("StepId", Key = true)] public int Id;
        [Column("Description")] public string Description = string.Empty;
    }
}
