/*
 * Produces report HTML as plain strings. A report is InitHtml with a style block from HtmlStyle,
 * then lines, tables and images, then CloseHtml. HtmlTable holds rows, rows hold cells, and each
 * level emits its own markup and joins its children's. Titles, text, captions, cell content and
 * attribute values are inserted exactly as given, so any markup in them is rendered as markup.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ArmCross.Utils.HtmlUtils
{
    /// <summary>
    /// Начало и конец HTML-документа отчёта, строки текста
    /// </summary>
    public static class HtmlGenerator
    {
        public static string InitHtml(string title, string style)
        {
            return $"<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>{title}</title>\n<style>\n{style}</style>\n</head>\n<body>\n";
        }

        public static string CloseHtml()
        {
            return "</body>\n</html>\n";
        }

        public static string AddLine(string text, string style = null)
        {
            return $"<p{Attr("style", style)}>{text}</p>\n";
        }

        /// <summary>
        /// Returns an empty string for a null or empty value, so no empty attribute is written.
        /// Otherwise it returns a leading space plus the pair, e.g. Attr("style", "width:50%")
        /// gives ` style="width:50%"`.
        /// </summary>
        internal static string Attr(string name, string value)
        {
            return string.IsNullOrEmpty(value) ? "" : $" {name}=\"{value}\"";
        }
    }

    /// <summary>
    /// Таблица стилей: элементы (th, td...) и классы (.total...)
    /// </summary>
    public class HtmlStyle
    {
        public Dictionary<string, string> ElementsStyles { get; } = new Dictionary<string, string>();

        public Dictionary<string, string> ClassesStyles { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Element rules come first and class rules second, with a dot prefix. For example,
        /// ClassesStyles["total"] = "font-weight:bold" gives ".total { font-weight:bold }". Order
        /// within each group follows the dictionary's enumeration.
        /// </summary>
        public string GetHtmlStyle()
        {
            var sb = new StringBuilder();
            foreach (var s in ElementsStyles)
                sb.Append($"{s.Key} {{ {s.Value} }}\n");
            foreach (var s in ClassesStyles)
                sb.Append($".{s.Key} {{ {s.Value} }}\n");
            return sb.ToString();
        }
    }

    public class HtmlTable
    {
        /// <summary>
        /// Always written into the border attribute, including 0.
        /// </summary>
        public int Border { get; set; } = 1;

        public string Style { get; set; }

        public string Caption { get; set; }

        public List<HtmlTableRow> Rows { get; set; } = new List<HtmlTableRow>();

        public HtmlTable()
        {
        }

        public HtmlTable(string caption, int border = 1)
        {
            Caption = caption;
            Border = border;
        }

        public void AddRow(List<HtmlTableCell> cells)
        {
            var row = new HtmlTableRow();
            row.Cells.AddRange(cells);
            Rows.Add(row);
        }

        /// <summary>
        /// Each string becomes its own cell carrying the header flag. The row itself keeps IsHeader
        /// false, so header status is set per cell here.
        /// </summary>
        public void AddRow(List<string> cells, bool isHeader = false)
        {
            AddRow(cells.Select(c => new HtmlTableCell(c, isHeader)).ToList());
        }

        public string GetHtmlTable()
        {
            var sb = new StringBuilder($"<table border=\"{Border}\"{HtmlGenerator.Attr("style", Style)}>\n");
            // The caption element is emitted only when Caption is non-empty.
            if (!string.IsNullOrEmpty(Caption))
                sb.Append($"<caption>{Caption}</caption>\n");
            foreach (var row in Rows)
                sb.Append(row.GetHtmlRow());
            sb.Append("</table>\n");
            return sb.ToString();
        }
    }

    public class HtmlTableRow
    {
        public bool IsHeader { get; set; }

        public string Style { get; set; }

        public List<HtmlTableCell> Cells { get; set; } = new List<HtmlTableCell>();

        public HtmlTableRow(bool isHeader = false)
        {
            IsHeader = isHeader;
        }

        public string GetHtmlRow()
        {
            // The row's IsHeader is passed down as headerRow, so a header row turns every cell
            // into th whatever the cell's own flag.
            return $"<tr{HtmlGenerator.Attr("style", Style)}>{string.Concat(Cells.Select(c => c.GetHtmlCell(IsHeader)))}</tr>\n";
        }
    }

    public class HtmlTableCell
    {
        public string Content { get; set; }

        public bool IsHeader { get; set; }

        /// <summary>
        /// Число объединяемых столбцов (0 - без объединения)
        /// </summary>
        public int ColSpan { get; set; }

        public string StyleClass { get; set; }

        public string Style { get; set; }

        /// <summary>
        /// The default styleClass of "" produces no class attribute, because Attr skips empty
        /// values.
        /// </summary>
        public HtmlTableCell(string content, bool isHeader = false, int colSpan = 0, string styleClass = "")
        {
            Content = content;
            IsHeader = isHeader;
            ColSpan = colSpan;
            StyleClass = styleClass;
        }

        public HtmlTableCell(string content, int colSpan, string styleClass) : this(content, false, colSpan, styleClass)
        {
        }

        public string GetHtmlCell(bool headerRow = false)
        {
            string tag = IsHeader || headerRow ? "th" : "td";
            // A colspan attribute is written only above 1, so 0 and 1 both leave the cell
            // unspanned.
            string colSpan = ColSpan > 1 ? $" colspan=\"{ColSpan}\"" : "";
            return $"<{tag}{colSpan}{HtmlGenerator.Attr("class", StyleClass)}{HtmlGenerator.Attr("style", Style)}>{Content}</{tag}>";
        }
    }

    public class HtmlImg
    {
        public string Src { get; set; }

        public string Alt { get; set; }

        public HtmlImg(string src, string alt)
        {
            Src = src;
            Alt = alt;
        }

        public string GetHtmlImg()
        {
            // Src and Alt are always written, even when empty or null.
            return $"<img src=\"{Src}\" alt=\"{Alt}\">";
        }
    }
}
