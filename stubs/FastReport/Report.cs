// Stand-in for FastReport's Report (package FastReport.OpenSource, not served here). It reads a plain .frx:
// <Report><ReportPage> holding bands in order; a DataBand (DataSource="Table") gives one table row per row of
// that table, with its DataHeaderBand as the heading row; any other band is laid out once. The objects are
// TextObject (Text with [Table.Column] fields, optional HorzAlign and Font "family, size[, style=Bold]") and
// PictureObject (DataColumn="Table.Column" holding image bytes). Outside a DataBand a field is taken from the
// table's first row. Prepare lays the report out as HTML; SavePrepared writes that HTML.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace FastReport
{
    public class Report
    {
        private readonly Dictionary<string, DataTable> tables = new Dictionary<string, DataTable>();
        private readonly Dictionary<string, DataRow> currentRows = new Dictionary<string, DataRow>();
        private XElement template;

        internal string PreparedHtml { get; private set; }

        public void RegisterData(DataSet data)
        {
            foreach (DataTable table in data.Tables)
                tables[table.TableName] = table;
        }

        public void Load(string fileName)
        {
            template = XElement.Load(fileName);
        }

        /// <summary>
        /// Returns nothing here, while FastReport's Prepare returns a bool telling whether the
        /// report was prepared.
        /// </summary>
        public void Prepare()
        {
            var html = new StringBuilder("<html><head><meta charset=\"utf-8\"><style>body{font-family:Arial}"
                + "table{border-collapse:collapse;width:100%;margin:4px 0}td,th{border:1px solid #000;padding:2px 4px}</style></head><body>");
            foreach (XElement page in template.Elements("ReportPage"))
            {
                foreach (XElement band in page.Elements())
                {
                    if (band.Name.LocalName == "DataBand")
                        AppendDataBand(html, band);
                    else
                        foreach (XElement obj in band.Elements())
                            AppendObject(html, obj, "div");
                }
            }
            PreparedHtml = html.Append("</body></html>").ToString();
        }

        /// <summary>
        /// FastReport itself saves prepared pages in its own prepared-report format rather than
        /// HTML.
        /// </summary>
        public void SavePrepared(string fileName)
        {
            File.WriteAllText(fileName, PreparedHtml);
        }

        private void AppendDataBand(StringBuilder html, XElement band)
        {
            DataTable table = tables[(string)band.Attribute("DataSource")];
            html.Append("<table>");
            XElement header = band.Element("DataHeaderBand");
            if (header != null)
            {
                html.Append("<tr>");
                foreach (XElement obj in header.Elements())
                    AppendObject(html, obj, "th");
                html.Append("</tr>");
            }
            foreach (DataRow row in table.Rows)
            {
                currentRows[table.TableName] = row;
                html.Append("<tr>");
                foreach (XElement obj in band.Elements())
                    if (obj != header)
                        AppendObject(html, obj, "td");
                html.Append("</tr>");
            }
            currentRows.Remove(table.TableName);
            html.Append("</table>");
        }

        private void AppendObject(StringBuilder html, XElement obj, string tag)
        {
            string style = "white-space:pre-wrap;";
            if (obj.Attribute("HorzAlign") is XAttribute align)
                style += $"text-align:{align.Value.ToLowerInvariant()};";
            if (obj.Attribute("Font") is XAttribute font)
            {
                string[] parts = font.Value.Split(',', StringSplitOptions.TrimEntries);
                style += $"font-family:{parts[0]};font-size:{parts[1]};";
                if (font.Value.Contains("style=Bold"))
                    style += "font-weight:bold;";
            }
            html.Append($"<{tag} style=\"{style}\">");
            if (obj.Name.LocalName == "PictureObject")
            {
                string[] field = ((string)obj.Attribute("DataColumn")).Split('.');
                if (Value(field[0], field[1]) is byte[] image)
                    html.Append($"<img style=\"max-width:100%\" src=\"data:image/png;base64,{Convert.ToBase64String(image)}\">");
            }
            else
            {
                string text = Regex.Replace((string)obj.Attribute("Text") ?? "", @"\[(\w+)\.(\w+)\]",
                    m => Value(m.Groups[1].Value, m.Groups[2].Value).ToString());
                html.Append(WebUtility.HtmlEncode(text));
            }
            html.Append($"</{tag}>");
        }

        private object Value(string tableName, string column)
        {
            DataTable table = tables[tableName];
            if (!currentRows.TryGetValue(tableName, out DataRow row))
            {
                if (table.Rows.Count == 0)
                    return "";
                row = table.Rows[0];
            }
            return row[column];
        }
    }
}
