/*
 * Defines data contracts for a dashboard: a greeting, a name, and lists of frequent and recent
 * reports. A ReportInfo points to its Directory, which can hold further ReportInfo items. The
 * lists are never initialized here, so they stay null unless assigned.
 */
using System.Data.OleDb;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RenmeDor.OEMServices
{
    [DataContract]
    public class AppDashboard
    {
        [DataMember]
        public string GreetingPhrase { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public List<ReportInfo> Frequent { get; set; }
        [DataMember]
        public List<ReportInfo> Recent { get; set; }
    }

    [DataContract]
    public class ReportInfo
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public string Caption { get; set; }
        [DataMember]
        public Directory Path { get; set; }

    }

    /// <summary>
    /// This is this namespace's own type, which the dashboard uses to describe a report's folder
    /// path.
    /// </summary>
    [DataContract]
    public class Directory
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public List<ReportInfo> Reports { get; set; }
    }
}
