/*
 * Holds the display state of one report opened in the mobile client: name, description, instance
 * id, URL, favorite flag and its sheets. Every field has a default: strings are empty, ReportId is
 * -1, ActiveSheetId is 0 and IsFavorite is false, so a new instance has no nulls except through a
 * setter.
 */
using System.Collections.Generic;
using RenmeDor.OEMServices;

namespace RenmeDor.Mobile
{
    public class ReportItem : BaseState
    {
        #region ..private property ...

        bool _isFavorite = false;
        int _activeSheetId = 0;
        string _reportName = string.Empty;
        string _instanceId = string.Empty;
        string _description = string.Empty;
        /// <summary>
        /// Created once for each instance and exposed without a setter. Callers add or remove
        /// sheets on this same list rather than replacing it.
        /// </summary>
        List<ReportSheet> _sheets = new List<ReportSheet>();
        string _reportUrl = string.Empty;
        /// <summary>
        /// Starts at -1 rather than 0, so an instance whose report id was never assigned has a
        /// negative id.
        /// </summary>
        int _reportId = -1;
        #endregion

        #region ..properties...
        public ReportItem()
        {

        }
        public string ReportName
        {
            get
            {
                return _reportName;
            }
            set
            {
                _reportName = value;
            }
        }
        public bool IsFavorite
        {
            get
            {
                return _isFavorite;
            }
            set
            {
                _isFavorite = value;
            }
        }
        public string InstanceId
        {
            get
            {
                return _instanceId;
            }
            set
            {
                _instanceId = value;
            }
        }
        public int ActiveSheetId
        {
            get
            {
                return _activeSheetId;
            }
            set
            {
                _activeSheetId = value;
            }
        }
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }
        public List<ReportSheet> Sheets
        {
            get
            {
                return _sheets;
            }
        }
        public string ReportUrl
        {
            get
            {
                return _reportUrl;
            }
            set
            {
                _reportUrl = value;
            }
        }
        public int ReportId
        {
            get
            {
                return _reportId;
            }
            set
            {
                _reportId = value;
            }
        }
        #endregion
    }
}
