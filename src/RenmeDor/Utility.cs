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

        /// <summary>
        /// The value of the object's property of that name.
        /// </summary>
        public static object GetPropertyValue(object target, string propertyName)
        {
            return target.GetType().GetProperty(propertyName).GetValue(target, null);
        }

        public static void SetPropertyValue(object target, string propertyName, object value)
        {
            target.GetType().GetProperty(propertyName).SetValue(target, value, null);
        }

        /// <summary>
        /// Calls the object's public method of that name.
        /// </summary>
        public static object InvokeMethod(object target, string methodName, object[] parameters)
        {
            return target.GetType().GetMethod(methodName).Invoke(target, parameters);
        }
    }
}
