using System;
using System.Data.OleDb;
using System.Linq;
using System.Reflection;
using RenmeDor.DataLayer;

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
        /// Calls the public method of that name and argument count on the object.
        /// </summary>
        public static object InvokeMethod(object target, string methodName, object[] parameters)
        {
            parameters = parameters ?? new object[0];
            MethodInfo method = target.GetType().GetMethods().FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == parameters.Length);
            if (method == null)
            {
                throw new MissingMethodException(target.GetType().Name, methodName);
            }
            return method.Invoke(target, parameters);
        }

        /// <summary>
        /// Sets the public property (or field) of that name on the object.
        /// </summary>
        public static void SetPropertyValue(object target, string propertyName, object value)
        {
            SetPropertyValue(target, target.GetType(), propertyName, value);
        }

        /// <summary>
        /// Closes an open report of the session: its dashboard lets go of its data and leaves the
        /// session's designers, and the report leaves its reports.
        /// </summary>
        public static void CloseReport(UserSession session, int reportId)
        {
            Report report = (Report)session.Reports[reportId];
            if (report == null)
            {
                return;
            }
            if (report.Container != null)
            {
                report.Container.Close();
                session.Designers.Remove(report.Container.Id);
            }
            session.Reports.Remove(reportId);
        }

        /// <summary>
        /// The public property (or field) of that name of the object.
        /// </summary>
        public static object GetPropertyValue(object target, string propertyName)
        {
            PropertyInfo property = target.GetType().GetProperty(propertyName);
            if (property != null)
            {
                return property.GetValue(target, null);
            }
            FieldInfo field = target.GetType().GetField(propertyName);
            if (field == null)
            {
                throw new MissingMemberException(target.GetType().Name, propertyName);
            }
            return field.GetValue(target);
        }

        /// <summary>
        /// Closes any connection (a staging or an OLAP one); accepts null.
        /// </summary>
        public static void CloseConnection(System.Data.IDbConnection cn)
        {
            if (cn != null)
            {
                cn.Close();
            }
        }

        public static void CloseReaderAndConnection(System.Data.IDataReader reader, System.Data.IDbConnection cn)
        {
            if (reader != null)
            {
                reader.Close();
            }
            CloseConnection(cn);
        }

        /// <summary>
        /// Sets the public property (or field) of that name of the type on the object.
        /// </summary>
        public static void SetPropertyValue(object target, Type type, string propertyName, object value)
        {
            PropertyInfo property = type.GetProperty(propertyName);
            if (property != null)
            {
                property.SetValue(target, value, null);
                return;
            }
            FieldInfo field = type.GetField(propertyName);
            if (field == null)
            {
                throw new MissingMemberException(type.Name, propertyName);
            }
            field.SetValue(target, value);
        }

        public static object InvokeMethod(object target, Type type, string methodName, object[] parameters)
        {
            parameters = parameters ?? new object[0];
            MethodInfo method = type.GetMethods().FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == parameters.Length);
            if (method == null)
            {
                throw new MissingMethodException(type.Name, methodName);
            }
            return method.Invoke(target, parameters);
        }
    }
}
