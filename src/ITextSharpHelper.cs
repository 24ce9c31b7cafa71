/*
 * Counts a PDF's pages with iTextSharp's PdfReader, returning 0 when the file does not exist.
 */
using iTextSharp.text.pdf;
using System.IO;

namespace DocumentConvert
{
    static class ITextSharpHelper
    {
        public static int GetTotalPages(string pdfPath)
        {
            if (!File.Exists(pdfPath))
            {
                return 0;
            }
            using (PdfReader _pdf = new PdfReader(pdfPath))
            {
                return _pdf.NumberOfPages;
            }
        }
    }
}
