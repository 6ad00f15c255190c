namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A sheet of an open report.
    /// </summary>
    public class ReportSheet
    {
        public ReportSheet()
        {
        }

        public ReportSheet(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; set; }

        public string Name { get; set; }
    }
}
