/*
 * Holds a note's text and its box in pixels on a snapshot, and renders the note as a div with that
 * box as inline style.
 */
using System;
using System.Web;

namespace RenmeDor.Dashboard.Snapshot
{
    /// <summary>
    /// A note placed on a snapshot.
    /// </summary>
    [Serializable]
    public class QuickNote
    {
        public int Id;
        public string Text = string.Empty;
        public int Left = 10;
        public int Top = 10;
        public int Width = 200;
        public int Height = 100;

        public string Render()
        {
            // Text is HTML-encoded so that markup in a note shows as text; the id is "note"
            // followed by Id.
            return string.Format("<div id=\"note{0}\" class=\"quicknote\" style=\"left:{1}px;top:{2}px;width:{3}px;height:{4}px\">{5}</div>",
                Id, Left, Top, Width, Height, HttpUtility.HtmlEncode(Text));
        }
    }
}
