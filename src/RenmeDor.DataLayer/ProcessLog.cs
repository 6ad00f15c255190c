/*
 * Maps one line of the package-processing log, and adds a reader overload that appends an ORDER BY
 * to the where clause.
 */
using System;
using System.Data.OleDb;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A line of the log of package processing (table ProcessLog).
    /// </summary>
    [Table("ProcessLog")]
    public class ProcessLog : DataObject
    {
        [Column("PackageId")] public int PackageId;
        [Column("Date")] public DateTime Date = DateTime.Now;
        [Column("Message")] public string Message = string.Empty;
        [Column("Duration")] public double Duration;

        public OleDbDataReader ExecuteReader(string columns, string where, string orderBy)
        {
            // Where "PackageId = 3" and "Date" become "PackageId = 3 ORDER BY Date"; a null or
            // empty orderBy leaves the where clause as it is.
            return ExecuteReader(columns, string.IsNullOrEmpty(orderBy) ? where : where + " ORDER BY " + orderBy);
        }
    }
}
