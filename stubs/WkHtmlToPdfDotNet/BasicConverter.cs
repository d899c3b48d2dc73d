// Stand-in for the WkHtmlToPdfDotNet package (not served here): converts by running Debian's wkhtmltopdf
// program (package wkhtmltopdf, works without a display) with the document's settings and returns the PDF it wrote.
// Debian's build uses an unpatched Qt: it warns about and ignores the --header-* switches.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace WkHtmlToPdfDotNet
{
    public class PdfTools
    {
    }

    public class BasicConverter : IDisposable
    {
        public BasicConverter(PdfTools tools)
        {
        }

        public byte[] Convert(HtmlToPdfDocument document)
        {
            string dir = Directory.CreateTempSubdirectory("wkhtmltopdf").FullName;
            try
            {
                var args = new List<string> { "--quiet" };
                // GlobalSettings.ColorMode is never passed to the program, unlike the package,
                // which hands it to wkhtmltopdf; the program's own default applies.
                GlobalSettings global = document.GlobalSettings;
                if (global.Orientation != null)
                    args.AddRange(new[] { "--orientation", global.Orientation.ToString() });
                if (global.PaperSize == PaperKind.A4Plus)
                    args.AddRange(new[] { "--page-width", "210mm", "--page-height", "330mm" });
                for (int i = 0; i < document.Objects.Count; i++)
                {
                    ObjectSettings page = document.Objects[i];
                    string html = Path.Combine(dir, i + ".html");
                    File.WriteAllText(html, page.HtmlContent);
                    args.Add(html);
                    if (page.WebSettings.DefaultEncoding != null)
                        args.AddRange(new[] { "--encoding", page.WebSettings.DefaultEncoding });
                    HeaderSettings header = page.HeaderSettings;
                    if (header.Right != null)
                        args.AddRange(new[] { "--header-right", header.Right });
                    if (header.FontSize != null)
                        args.AddRange(new[] { "--header-font-size", header.FontSize.ToString() });
                    if (header.Line == true)
                        args.Add("--header-line");
                    if (header.Spacing != null)
                        args.AddRange(new[] { "--header-spacing", header.Spacing.Value.ToString(CultureInfo.InvariantCulture) });
                }
                string pdf = Path.Combine(dir, "out.pdf");
                args.Add(pdf);

                var start = new ProcessStartInfo("wkhtmltopdf", args) { RedirectStandardError = true };
                using Process process = Process.Start(start);
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (!File.Exists(pdf))
                    throw new InvalidOperationException($"wkhtmltopdf exited with {process.ExitCode}: {errors}");
                return File.ReadAllBytes(pdf);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        public void Dispose()
        {
        }
    }
}
