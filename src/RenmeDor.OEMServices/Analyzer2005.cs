/*
 * Writes one report into an XML export document under its root element. Any earlier Report element
 * with the same id is removed first. The report and its bookmark ids are loaded over one OleDb
 * connection, and the owner is looked up after it closes. The code then builds a Report element
 * with attributes, the Definition and, for non-Binary types, a component summary. Bookmarks are
 * exported after the report element is appended, and only when includeBookmark is set.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.DataLayer;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Members of Analyzer2005 that its files call but none of them holds.
    /// </summary>
    public partial class Analyzer2005
    {
        /// <summary>
        /// Appends the report (and its bookmarks when asked) to the export document in that form:
        /// the definition always as base64, which the import reads; JSON adds the dashboard's parts
        /// as JSON, Trace as readable lines.
        /// </summary>
        private void ExportReportToFile(int reportId, bool includeBookmark, XmlDocument doc, ExportReportType type)
        {
            // Removing the old entry keeps one Report element per id, so exporting a report twice
            // replaces it instead of duplicating it.
            XmlNode oldReportNode = doc.SelectSingleNode(string.Format("/Reports/Report[@ReportId='{0}']", reportId));
            if (oldReportNode != null)
            {
                doc.DocumentElement.RemoveChild(oldReportNode);
            }

            DataLayer.Report report = new DataLayer.Report();
            List<int> bookmarkIds = new List<int>();
            using (OleDbConnection conn = GOC.GetConnection())
            {
                report.Connection = conn;
                report.Id = reportId;
                report.Binder = new DeserializationBinder();
                // If loading fails, the exception leaves the document without this report, because
                // any earlier element was already removed.
                if (!report.Load())
                {
                    throw new Exception("Cannot load Report! Report Id:" + reportId);
                }
                DataLayer.Bookmark bookmark = new DataLayer.Bookmark();
                bookmark.Connection = conn;
                // Only the BookmarkId column is read, which is why GetInt32(0) is used; the ids
                // are kept so that bookmarks can be exported after the connection is disposed.
                using (OleDbDataReader reader = bookmark.ExecuteReader("BookmarkId", "ReportId=" + reportId))
                {
                    while (reader.Read())
                    {
                        bookmarkIds.Add(reader.GetInt32(0));
                    }
                }
            }

            UserProfile owner = GOC.GetUserProfile(report.OwnerId);
            if (owner == null)
            {
                throw new Exception("Cannot load Report Owner! Owner Id:" + report.OwnerId);
            }
            XmlElement reportElement = doc.CreateElement("Report");
            reportElement.SetAttribute("ReportId", report.Id.ToString());
            reportElement.SetAttribute("ReportName", report.Name);
            reportElement.SetAttribute("Description", report.Description);
            reportElement.SetAttribute("FolderId", report.ParentId.ToString());
            // Booleans are written as "Y" or "N", and OwnerId holds the owner's user name rather
            // than the numeric id.
            reportElement.SetAttribute("Inherited", report.Inherited ? "Y" : "N");
            reportElement.SetAttribute("ModifiedId", report.ModifiedId.ToString());
            reportElement.SetAttribute("MobileAccessible", report.MobileAccessible ? "Y" : "N");
            reportElement.SetAttribute("OwnerId", owner.UserName);
            reportElement.AppendChild(doc.CreateElement("Definition"));
            reportElement.LastChild.AppendChild(doc.CreateTextNode(Convert.ToBase64String(report.Definition.ToArray())));

            if (type != ExportReportType.Binary)
            {
                // Each source must be a ComponentDataSource, or the Cast throws
                // InvalidCastException, and it is rendered as
                // "DataSourceId/CatalogName/DataObjectName".
                var parts = report.Container.ComponentsInContainer.Select(c => new
                {
                    Type = c.GetType().Name,
                    c.ClientId,
                    c.Caption,
                    Sources = c.GetSources().Cast<Dashboard.StdInterface.ComponentDataSource>().Select(s => s.DataSourceId + "/" + s.CatalogName + "/" + s.DataObjectName).ToArray()
                }).ToList();
                XmlElement form = doc.CreateElement(type.ToString());
                // In Trace form, a Chart with ClientId c1, Caption Sales and one source 3/Cat/Obj
                // gives the line: Chart c1 "Sales" 3/Cat/Obj.
                form.InnerText = type == ExportReportType.JSON
                    ? JsonConvert.SerializeObject(parts)
                    : string.Join("\n", parts.Select(p => string.Format("{0} {1} \"{2}\" {3}", p.Type, p.ClientId, p.Caption, string.Join(",", p.Sources))));
                reportElement.AppendChild(form);
            }
            doc.DocumentElement.AppendChild(reportElement);

            if (includeBookmark)
            {
                foreach (int bookmarkId in bookmarkIds)
                {
                    // Bookmarks are exported in the order the reader returned them.
                    ExportBookmarkToFile(reportId, bookmarkId, doc);
                }
            }
        }
    }
}
