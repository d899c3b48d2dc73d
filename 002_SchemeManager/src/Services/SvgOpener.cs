/*
 * Parses SVG fragments with regular expressions instead of an XML parser. GetItems walks the tags,
 * tracks nesting depth and hands each top-level element to CreateItem, keeping the raw inner
 * markup for groups and text. The Get methods return those items (GetGroups only the groups), and
 * the Parse methods return the first item of a type or null. ParseStyle turns an inline CSS style
 * into fill, stroke and thickness, parsing numbers with the invariant culture.
 */
using SchemeManager.Interfaces;
using SchemeManager.Models;
using SchemeManager.Models.StyleModels;
using SchemeManager.Models.SvgModels;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SchemeManager.Services
{
    /// <summary>
    /// Reads back the SVG fragments written by the objects' ToSvgString
    /// </summary>
    public static class SvgOpener
    {
        /// <summary>
        /// Capture group 1 is a leading slash marking a closing tag, 2 is the element name, 3 is
        /// the attribute text and 4 is a trailing slash marking a self-closing tag. The attribute
        /// text cannot contain '&gt;'.
        /// </summary>
        private static readonly Regex TagRx = new Regex("<(/?)(\\w+)([^>]*?)(/?)>");
        /// <summary>
        /// Matches only double-quoted values. Names may contain hyphens, such as font-size.
        /// </summary>
        private static readonly Regex AttrRx = new Regex("([\\w-]+)=\"([^\"]*)\"");

        public static List<ISvgItem> GetGroups(string svg) => GetItems(svg).Where(i => i is GroupModel).ToList();

        public static List<ISvgItem> GetSectionItems(string svg) => GetItems(svg);

        public static List<ISvgItem> GetZoneItems(string svg) => GetItems(svg);

        public static List<ISvgItem> GetWallItems(string svg) => GetItems(svg);

        public static ImageModel ParseImage(string svg) => GetItems(svg).OfType<ImageModel>().FirstOrDefault();

        public static PathModel ParsePath(string svg) => GetItems(svg).OfType<PathModel>().FirstOrDefault();

        public static TextModel ParseText(string svg) => GetItems(svg).OfType<TextModel>().FirstOrDefault();

        public static StyleBase ParseStyle(string style)
        {
            // For example, "fill:#112233;stroke-width:2px" gives the keys fill and stroke-width.
            // Parts without exactly one colon are dropped, and a property named twice makes
            // ToDictionary throw.
            var props = style.Split(';').Select(p => p.Split(':')).Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            // "2px" becomes 2. Text that fails to parse leaves thickness at 0.
            double.TryParse(props.GetValueOrDefault("stroke-width", "1").Replace("px", ""), System.Globalization.CultureInfo.InvariantCulture, out double thickness);
            return new StyleBase
            {
                Fill = ParseColor(props.GetValueOrDefault("fill", "#000000"), props.GetValueOrDefault("fill-opacity", "1")),
                Stroke = ParseColor(props.GetValueOrDefault("stroke", "#000000"), props.GetValueOrDefault("stroke-opacity", "1")),
                Thickness = thickness
            };
        }

        /// <summary>
        /// Alpha comes from the opacity, e.g. 0.5 gives Round(127.5) = 128. Opacity text that fails
        /// to parse gives 0, which makes the colour fully transparent.
        /// </summary>
        private static ArgbColorModel ParseColor(string color, string opacity)
        {
            var result = ArgbColorModel.Parse(color);
            double.TryParse(opacity, System.Globalization.CultureInfo.InvariantCulture, out double o);
            result.A = (byte)System.Math.Round(o * 255);
            return result;
        }

        /// <summary>
        /// Top-level elements of a fragment; nested groups are read by GroupModel.ContentStr
        /// </summary>
        private static List<ISvgItem> GetItems(string svg)
        {
            var result = new List<ISvgItem>();
            // depth is 0 between top-level elements. open holds the tag that started the current
            // top-level element.
            int depth = 0;
            Match open = null;
            foreach (Match tag in TagRx.Matches(svg))
            {
                bool closing = tag.Groups[1].Value == "/";
                if (depth == 0 && !closing)
                    open = tag;
                // Self-closing tags leave depth unchanged, so a top-level `<rect .../>` completes
                // at once with empty inner text.
                if (!closing && tag.Groups[4].Value != "/")
                    depth++;
                else if (closing)
                    depth--;
                // For example, with "<g a=\"1\"><path/></g>", g raises depth to 1, path keeps it
                // at 1 and </g> returns it to 0. That emits g with the inner text "<path/>".
                if (depth == 0 && open != null)
                {
                    int start = open.Index + open.Length;
                    // The inner text runs from the end of the opening tag to the start of the tag
                    // that brought depth back to 0.
                    var inner = tag == open ? "" : svg.Substring(start, tag.Index - start);
                    // An attribute name repeated within one tag makes ToDictionary throw.
                    result.Add(CreateItem(open.Groups[2].Value, AttrRx.Matches(open.Groups[3].Value).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value), inner));
                    open = null;
                }
            }
            // Elements with names CreateItem does not know yield null and are removed here.
            return result.Where(i => i != null).ToList();
        }

        private static ISvgItem CreateItem(string name, Dictionary<string, string> a, string inner)
        {
            string A(string key) => a.GetValueOrDefault(key, "");
            switch (name)
            {
                case "g":
                    // Attributes that are missing or unparsable leave 0 or false.
                    int.TryParse(A("type"), out int devType);
                    bool.TryParse(A("hide_name"), out bool hideName);
                    bool.TryParse(A("open_side_y"), out bool openSideY);
                    bool.TryParse(A("open_side_x"), out bool openSideX);
                    return new GroupModel { Class = A("class"), Id = A("id"), DeviceId = A("device_id"), Name = A("name"), DevType = devType, HideName = hideName, OpenSideY = openSideY, OpenSideX = openSideX, Size = A("size"), ContentStr = inner };
                case "path":
                    return new PathModel { Data = A("d"), StyleStr = A("style") };
                case "rect":
                    return new RectModel { X = A("x"), Y = A("y"), Width = A("width"), Height = A("height"), StyleStr = A("style") };
                case "image":
                    return new ImageModel { X = A("x"), Y = A("y"), Width = A("width"), Height = A("height"), Url = A("href") };
                case "text":
                    // The text is the raw inner markup. font-size defaults to 14 and has "px"
                    // stripped.
                    return new TextModel { X = A("x"), Y = A("y"), Text = inner, FontSize = a.GetValueOrDefault("font-size", "14").Replace("px", "") };
            }
            return null;
        }
    }
}
