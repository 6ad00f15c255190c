using AnalyzerExportFramework;

namespace RenmeDor
{
    /// <summary>
    /// One self-contained HTML page of an export (images inlined), with the layout the export service
    /// converts it with.
    /// </summary>
    public class HtmlPage
    {
        public string reportName;
        public string sheetName;
        public string partName;
        public string html;
        public bool PDFFitSinglePage;
        public bool convertToImage;
        public int fusionChartCount;
        public int clientWidth;
        public int clientHeight;
        public string currentLanguage;
        public int ReportId;
        public int OwnerId;
        public string OwnerName;
        private readonly ExportOptions options;

        public HtmlPage(int width, int height, ExportOptions options, int fusionChartCount)
        {
            clientWidth = width;
            clientHeight = height;
            this.options = options;
            this.fusionChartCount = fusionChartCount;
        }

        /// <summary>
        /// The page as a job task of the export service, with the paper settings of its options (the
        /// service writes no debug files: ExportAgent writes them to debugPath itself).
        /// </summary>
        public ExportTask GetExportTask(string debugPath)
        {
            return new ExportTask
            {
                html = html,
                sheetName = sheetName,
                partName = partName,
                clientWidth = clientWidth,
                clientHeight = clientHeight,
                pdfPaper = options.PdfPaper,
                pdfLayout = options.PdfLayout,
                pdfMarginTop = options.PdfMarginTop,
                pdfMarginLeft = options.PdfMarginLeft,
                imageDpi = options.ImageDPI
            };
        }

        public void Clear()
        {
            html = null;
        }
    }
}
