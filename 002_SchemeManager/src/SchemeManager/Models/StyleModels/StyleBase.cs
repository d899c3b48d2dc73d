/*
 * Style model with stroke and fill colors and a line thickness, which it can render as an inline
 * SVG style attribute.
 */
using System;

namespace SchemeManager.Models.StyleModels
{
    public class StyleBase : ModelBase
    {
        ArgbColorModel stroke;
        ArgbColorModel fill;

        double thickness;

        /// <summary>
        /// Stroke colour
        /// </summary>
        public ArgbColorModel Stroke
        {
            get { return this.stroke; }
            set { Set(ref stroke, value); }
        }
        /// <summary>
        /// Fill colour
        /// </summary>
        public ArgbColorModel Fill
        {
            get { return this.fill; }
            set { Set(ref fill, value); }
        }
        public double Thickness
        {
            get { return this.thickness; }
            set { Set(ref thickness, value); }
        }


        /// <summary>
        /// Fill and Stroke are both read without null checks, so both must be set before calling.
        /// Numbers are written in the current culture, so commas are swapped for periods: a
        /// thickness of 0,5 is written as stroke-width:0.5px.
        /// </summary>
        public string ToSvgString()
        {
            var fill = Fill.GetRGB();
            var stroke = Stroke.GetRGB();
            var fo = Fill.GetOpacity().ToString().Replace(",", ".");
            var so = Stroke.GetOpacity().ToString().Replace(",", ".");

            return $"style=\"fill:{fill};fill-opacity:{fo};stroke:{stroke};stroke-width:{Thickness.ToString().Replace(",", ".")}px;stroke-opacity:{so}\"";
        }

        
    }
}
