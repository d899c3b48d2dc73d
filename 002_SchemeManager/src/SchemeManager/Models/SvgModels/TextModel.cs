/*
 * Parsed SVG text element that converts its string attributes into a TextObject with a fixed-size
 * box.
 */
using Avalonia;
using Avalonia.Media;
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;
using System;

namespace SchemeManager.Models.SvgModels
{
    public class TextModel : ISvgItem
    {
        public string X { get; set; }
        public string Y { get; set; }
        public string Text { get; set; }
        public string FontSize { get; set; }

        public IObject ToObject()
        {
            TextObject tObject = new TextObject();

            double x;
            double y;
            double fSize;

            // Commas become periods and parsing uses the invariant culture, so both 1,5 and 1.5
            // read as 1.5. Text that does not parse leaves 0.
            double.TryParse(X.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture, out x);
            double.TryParse(Y.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture, out y);

            double.TryParse(FontSize.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture, out fSize);

            // Identity transform; the position is carried by the corner points instead.
            tObject.Transform = new Matrix(1, 0, 0, 1, 0, 0);

            tObject.TopLeft = new PointObject(x, y);
            // The box is a fixed 50 by 25 from the parsed point and is not measured from the text.
            tObject.BottomRight = new PointObject(x + 50, y + 25);

            tObject.Text = Text;

            // A missing or zero size keeps TextObject's own font size.
            if (fSize!=0)
            {
                tObject.FontSize = fSize;
            }

            return tObject;
        }
    }
}
