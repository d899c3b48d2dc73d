/*
 * Converts an SVG rect's string attributes and style text into a `RectangleObject` with an
 * identity transform.
 */
using Avalonia;
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;

namespace SchemeManager.Models.SvgModels
{
    public class RectModel : ISvgItem
    {
        public string X { get; set; }
        public string Y { get; set; }
        public string Height { get; set; }
        public string Width { get; set; }
        public string StyleStr {
            get => styleStr;
            set {
                styleStr = value;
                // `Style` is re-parsed on every assignment to `StyleStr`.
                Style = SvgOpener.ParseStyle(value);
            }
        }

        public StyleBase Style { get; set; }
        private string styleStr;
        
        public IObject ToObject()
        {
            var rect = new RectangleObject();
            // A comma is read as the decimal point and failures give 0. For example, X "2,5" and
            // Width "4" give TopLeft x 2.5 and BottomRight x 6.5.
            double.TryParse(X.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture, out double resx);
            double.TryParse(Y.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture, out double resy);
            double.TryParse(Width.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture, out double resWidth);
            double.TryParse(Height.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture, out double resHeight);
            rect.Transform = new Matrix(1, 0, 0, 1, 0, 0);
            rect.TopLeft = new PointObject(resx, resy);
            rect.BottomRight = new PointObject(resx + resWidth, resy + resHeight);
            rect.Style = Style;
            return rect;
        }

    }
}
