using System;
using System.Collections;
using System.Web.UI;
using RenmeDor.OEMServices;

namespace RenmeDor
{
    /// <summary>
    /// A report opened for an OEM caller, kept in GlobalCache.TempInstances under its id, with
    /// the settings the caller gave for showing it.
    /// </summary>
    public class TempInstance
    {
        public string Id = Guid.NewGuid().ToString();
        public DataLayer.Report Report;
        public string[] ReportFilter;
        public bool IsFavorite;
        public string OriginalSessionId;
        public string ValidSessionId;
        public Hashtable Parameters = new Hashtable();
        public AdditionalCube[] Cubes;
        public ArrayList HiddenButtons = new ArrayList();
        public Pair Visibilities = new Pair(true, true);
        public CustomButton[] CustomButtons;
        public PPSModes PPSMode;

        public TempInstance()
        {
        }

        public TempInstance(DataLayer.Report report)
        {
            Report = report;
        }
    }
}
