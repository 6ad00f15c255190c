using System;

namespace RenmeDor.OEMUtils
{
    /// <summary>
    /// Copies the cube schema that reports use to a repository table and back.
    /// </summary>
    public class SchemaExporter
    {
        public bool Success;
        public string TableName = string.Empty;
        public string ErrorMessage = string.Empty;

        public void ExportSchemaByReportId(int[] reportIds)
        {
            throw new NotImplementedException();
        }

        public void ImportSchemaByTableName(string tableName)
        {
            throw new NotImplementedException();
        }
    }
}
