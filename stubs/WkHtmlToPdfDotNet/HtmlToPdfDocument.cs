// Stand-in for the WkHtmlToPdfDotNet package (not served here): the document and settings the reports fill in,
// only the members the ArmCross callers set. BasicConverter hands them on to the wkhtmltopdf program.
using System.Collections.Generic;

namespace WkHtmlToPdfDotNet
{
    public enum ColorMode
    {
        Color
    }

    public enum Orientation
    {
        Landscape
    }

    public enum PaperKind
    {
        A4Plus
    }

    public class HtmlToPdfDocument
    {
        public GlobalSettings GlobalSettings { get; } = new GlobalSettings();
        public List<ObjectSettings> Objects { get; } = new List<ObjectSettings>();
    }

    public class GlobalSettings
    {
        public ColorMode? ColorMode { get; set; }
        public Orientation? Orientation { get; set; }
        public PaperKind? PaperSize { get; set; }
    }

    public class ObjectSettings
    {
        // wkhtmltopdf counts the pages itself when a header names [toPage]; kept as set.
        public bool? PagesCount { get; set; }
        public string HtmlContent { get; set; }
        public WebSettings WebSettings { get; } = new WebSettings();
        public HeaderSettings HeaderSettings { get; } = new HeaderSettings();
    }

    public class WebSettings
    {
        public string DefaultEncoding { get; set; }
    }

    public class HeaderSettings
    {
        public int? FontSize { get; set; }
        public string Right { get; set; }
        public bool? Line { get; set; }
        public double? Spacing { get; set; }
    }
}
