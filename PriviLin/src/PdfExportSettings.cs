/*
 * Option holder stored as Settings.pdfExport: the label grid layout, font sizes and routing-slip
 * fields. Json.NET keeps these initializer values for any member missing from the stored file.
 */
namespace PriviLin
{
    /// <summary>
    /// Options of the label and routing-slip export. Lengths are in millimetres; the defaults give
    /// 3 × 7 labels on an A4 page.
    /// </summary>
    public class PdfExportSettings
    {
        /// <summary>
        /// The four cell paddings default to 4 mm top and bottom and 5 mm left and right.
        /// </summary>
        public double cellPaddingTopMm = 4;
        public double cellPaddingBottomMm = 4;
        public double cellPaddingLeftMm = 5;
        public double cellPaddingRightMm = 5;

        public double pageMarginTopMm = 0;
        public double pageMarginBottomMm = 0;
        public double pageMarginLeftMm = 0;
        public double pageMarginRightMm = 0;

        /// <summary>
        /// The defaults give 7 × 3 = 21 labels per page.
        /// </summary>
        public int rowsPerPage = 7;
        public int columnsPerPage = 3;
        public double fontSize = 10;
        public double smallFontSize = 6;

        public string rsKNrAbs = "";
        public string rsKNrEmp = "";
        public string rsZKZ = "";
        public string rsIntVer = "";
        public string rsLaufz = "";
        public string rsEinldat = "";
        public string rsAMANr = "";
        public string rsBundGew = "";
        /// <summary>
        /// The three counts are whole numbers, unlike the text fields above, and default to 1, 20
        /// and 25.
        /// </summary>
        public int rsPalNr = 1;
        public int rsBundNrPal = 20;
        public int rsNumGrouped = 25;
        public bool rsPvSt = false;
        public bool exportRunningSheets = false;
    }
}
