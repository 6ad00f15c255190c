/*
 * Holds a subscription's settings as public fields with no behaviour of their own: the account it
 * runs as, the mail subject and recipients, per-recipient filters in SubscriptionFilter, and
 * options for PDF, image, Excel and PowerPoint output. Every string except PdfPaper starts as an
 * empty string, and both lists start empty, so a new instance has no null text or lists apart from
 * PdfPaper.
 */
using System.Collections.Generic;

namespace RenmeDor.Subscription
{
    /// <summary>
    /// What a subscription sends, to whom, in which format, and as which account.
    /// </summary>
    public class SubscriptionDef
    {
        /// <summary>
        /// SubscriptionClient.Run logs on with a SubDef's UserId and passes its Password through
        /// CryptoService.Decrypt first, so the stored value is the encrypted one.
        /// </summary>
        public string UserId = string.Empty;
        public string Password = string.Empty;
        public string Subject = string.Empty;
        /// <summary>
        /// Has no initializer, so it is null until set, unlike the other strings here.
        /// </summary>
        public string PdfPaper;
        public string ExternalFilter = string.Empty;
        public List<string> EMailRecipients = new List<string>();
        public List<SubscriptionFilter> Filters = new List<SubscriptionFilter>();
        /// <summary>
        /// The numeric settings start at 0 and the flags below start at false until they are set.
        /// </summary>
        public int SheetId;
        public int ImageDPI;
        public int PdfLayout;
        public int PdfMarginTop;
        public int PdfMarginLeft;
        public int PdfMarginBottom;
        public int PdfMarginRight;
        public AttachmentFormat AttachmentFormat;
        public bool UseSheetId;
        public bool IsAttachReport;
        public bool IsPartsInLine;
        public bool IsPartsSeparately;
        public bool LeadingSpace;
        public bool IncludeFilter;
        public bool IsExportExcel2007;
        public bool IsExportExcelMHTML;
        public bool IsExportExcelNoImage;
        public bool IsExportPPT2007;
        public bool IsCurrentPage;
        public bool IsHierarchical;
        public bool IsDashboard;
        public bool IsFormatCellAsNumber;
        public bool IsExportExpandAllRow;
        public bool IsExportExpandAllColumn;
        public bool loadPaper;
        public bool loadPdfLayout;
        public bool loadPdfMarginTop;
        public bool loadPdfMarginLeft;
        public bool loadPdfMarginRight;
        public bool loadPdfMarginBottom;
        public bool loadAddLeadingSpace;
        public bool loadIncludeFilter;
        public bool loadIsHierarchical;
        public bool loadIsDashboard;
        public bool loadIsCurrentPage;
        public bool loadIsExportExcel2007;
        public bool loadIsExportPPT2007;
        public bool loadImageDPI;
        public bool loadIsFormatCellAsNumber;
        public bool loadExternalFilter;
        public bool loadIsExportExcelMHTML;
        public bool loadIsExportExcelNoImage;
        public bool loadIsExportExpandAllRow;
        public bool loadIsExportExpandAllColumn;
        /// <summary>Minutes from one scheduled run to the next (JobEngine); 0: the subscription runs only when triggered.</summary>
        public int Interval;
    }

    /// <summary>
    /// A report filter that one recipient's copy is sent with.
    /// </summary>
    public class SubscriptionFilter
    {
        /// <summary>
        /// Both start empty; each entry pairs a filter with the address whose copy is sent with it.
        /// </summary>
        public string Filter = string.Empty;
        public string Email = string.Empty;
    }
}
