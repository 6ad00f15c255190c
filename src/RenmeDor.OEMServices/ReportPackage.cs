/*
 * Carries an opened report to a mobile client as one object: name, instance id, favourite flag,
 * description and sheet list with the active sheet, or one sheet's HTML with the binary data and
 * image maps it uses. Failures travel through BaseState's exception constructor.
 */
using System;
using System.Collections.Generic;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// An open report for a mobile client: its sheets, or the HTML of one sheet with its images.
    /// </summary>
    public class ReportPackage : BaseState
    {
        public ReportPackage()
        {
            Sheets = new List<ReportSheet>();
            BinaryData = new List<BinaryData>();
            ImageMaps = new List<ImageMap>();
        }

        public ReportPackage(Exception e)
            : base(e)
        {
            // The lists stay non-null on the error path too, so clients can iterate them without
            // null checks.
            Sheets = new List<ReportSheet>();
            BinaryData = new List<BinaryData>();
            ImageMaps = new List<ImageMap>();
        }

        public string ReportName { get; set; }

        public string InstanceId { get; set; }

        public bool IsFavorite { get; set; }

        public int ActiveSheetId { get; set; }

        public string Description { get; set; }

        public string HTML { get; set; }

        public List<ReportSheet> Sheets { get; set; }

        public List<BinaryData> BinaryData { get; set; }

        public List<ImageMap> ImageMaps { get; set; }
    }
}
