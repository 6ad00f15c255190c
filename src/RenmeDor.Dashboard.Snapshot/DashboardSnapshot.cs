using System;
using System.Collections;
using System.Collections.Generic;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.Dashboard.Snapshot
{
    /// <summary>
    /// A dashboard frozen for mailing or viewing later: its HTML (or its live container), the
    /// binary parts (chart images) and the notes written on it.
    /// </summary>
    [Serializable]
    public class DashboardSnapshot
    {
        public int ReportId;
        public string Html = string.Empty;
        public Hashtable BinaryData;
        public DashboardContainer Container;
        public List<QuickNote> QuickNotes = new List<QuickNote>();

        /// <summary>
        /// A new note on the snapshot, at the top left.
        /// </summary>
        public QuickNote AddNote(string text)
        {
            QuickNote note = new QuickNote { Id = QuickNotes.Count + 1, Text = text };
            QuickNotes.Add(note);
            return note;
        }
    }
}
