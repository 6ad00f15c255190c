using System.Data.OleDb;

namespace RenmeDor
{
    /// <summary>
    /// Closing helpers that accept null.
    /// </summary>
    public static class Utility
    {
        public static void CloseConnection(OleDbConnection cn)
        {
            if (cn != null)
            {
                cn.Close();
            }
        }

        public static void CloseReader(OleDbDataReader reader)
        {
            if (reader != null)
            {
                reader.Close();
            }
        }

        public static void CloseReaderAndConnection(OleDbDataReader reader, OleDbConnection cn)
        {
            CloseReader(reader);
            CloseConnection(cn);
        }
    }
}
