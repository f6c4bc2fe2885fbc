/*
 * Margin choice passed along with a PDF print; Default unless set.
 */
namespace FenleNex.Win.SharedDependencies.Utilities.PDF
{
    public class PdfPrintSettings
    {
        public MarginType MarginType { get; set; } = MarginType.Default;
    }
}
