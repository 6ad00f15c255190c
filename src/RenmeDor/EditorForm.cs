/*
 * Defines a serializable style record and a base page for create/edit forms. OnLoad sets Editing
 * from the "action" query value before the base Load runs. This means subclasses' Load handlers
 * and their ParseClientRequest, LoadObject and SaveObject overrides can rely on the mode.
 */
using System;
using System.Web;
using System.Web.UI;

namespace RenmeDor
{
    #region struct StyleItem
    /// <summary>StyleItem</summary>
    [Serializable()]
    public struct StyleItem
    {
        public string BackColor;
        public string ForeColor;
        public string FontName;
        public int FontSize;
        public bool Bold;
        public bool Italic;

        /// <summary>
        /// Bold and Italic always start false and must be set afterwards.
        /// </summary>
        public StyleItem(string backColor, string foreColor, string fontName, int fontSize)
        {
            BackColor = backColor;
            ForeColor = foreColor;
            FontName = fontName;
            FontSize = fontSize;
            Bold = false;
            Italic = false;
        }
    }
    #endregion

    public class EditorForm : BasePage
    {
        private object _currentObject;
        private bool _editing;

        public object CurrentObject
        {
            get { return _currentObject; }
            set { _currentObject = value; }
        }

        public bool Editing
        {
            get { return _editing; }
            set { _editing = value; }
        }

        /// <summary>
        /// A missing or empty action leaves Editing unchanged; any other value sets it to true only
        /// for "edit", ignoring case, and to false otherwise.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            string action = Request.QueryString["action"];
            if ((action != null) && (!action.Equals(string.Empty)))
            {
                _editing = action.ToLower().Equals("edit");
            }

            base.OnLoad(e);
        }

        public virtual void ParseClientRequest()
        {
        }

        /// <summary>
        /// The base implementation reports success without doing anything.
        /// </summary>
        public virtual bool LoadObject()
        {
            return true;
        }

        public virtual bool SaveObject()
        {
            return true;
        }
    }
}
