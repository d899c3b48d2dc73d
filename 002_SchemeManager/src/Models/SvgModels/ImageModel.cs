/*
 * Converts an SVG image element's string attributes into an `ImageObject` with an identity
 * transform and the same URL.
 */
using Avalonia;
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;

namespace SchemeManager.Models.SvgModels
{
    public class ImageModel : ISvgItem
    {
        public string X { get; set; }
        public string Y { get; set; }
        public string Height { get; set; }
        public string Width { get; set; }
        public string Url { get; set; }

        public IObject ToObject()
        {
            var rect = new ImageObject();
            // A comma is treated as the decimal point, so "1,5" reads as 1.5; unparsable text
            // gives 0.
            double.TryParse(X.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture, out double resx);
            double.TryParse(Y.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture, out double resy);
            double.TryParse(Width.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture, out double resWidth);
            double.TryParse(Height.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture, out double resHeight);
            rect.Transform = new Matrix(1, 0, 0, 1, 0, 0);
            rect.TopLeft = new PointObject(resx, resy);
            // The bottom-right corner is the origin plus the size. For example, x 10, y 20, width
            // 5 and height 8 give (15, 28).
            rect.BottomRight = new PointObject(resx + resWidth, resy + resHeight);
            rect.Url = Url;
            return rect;
        }

    }
}
