// Stand-in for FastReport's PDFSimpleExport (package FastReport.OpenSource.Export.PdfSimple, not served here):
// turns the prepared report's HTML into a PDF file through the WkHtmlToPdfDotNet stand-in (wkhtmltopdf).
using System.IO;
using WkHtmlToPdfDotNet;

namespace FastReport.Export.PdfSimple
{
    public class PDFSimpleExport
    {
        public void Export(Report report, string fileName)
        {
            // FastReport's own PDFSimpleExport draws each page as an image; this stub converts
            // HTML through wkhtmltopdf instead.
            var converter = new BasicConverter(new PdfTools());
            var document = new HtmlToPdfDocument
            {
                Objects = { new ObjectSettings { HtmlContent = report.PreparedHtml, WebSettings = { DefaultEncoding = "utf-8" } } }
            };
            File.WriteAllBytes(fileName, converter.Convert(document));
            converter.Dispose();
        }
    }
}
