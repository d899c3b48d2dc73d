/*
 * Text style that adds font and layout settings to StyleBase and renders only the settings that
 * differ from their defaults as an SVG style attribute.
 */
using Avalonia.Media;
using System;

namespace SchemeManager.Models.StyleModels
{
    public class TextStyle : StyleBase
    {
        string fontName;
        double fontSize;
        FontStyle fontStyle;
        FontWeight fontWeight;
        TextAlignment textAlignment;
        TextWrapping textWrapping;

        /// <summary>
        /// Text font family
        /// </summary>
        public string FontName
        {
            get { return this.fontName; }
            set { Set(ref fontName, value); }
        }
        /// <summary>
        /// Text font size
        /// </summary>
        public double FontSize
        {
            get { return this.fontSize; }
            set { Set(ref fontSize, value); }
        }
        /// <summary>
        /// Text font style
        /// </summary>
        public FontStyle FontStyle
        {
            get { return this.fontStyle; }
            set { Set(ref fontStyle, value); }
        }
        /// <summary>
        /// Text font weight
        /// </summary>
        public FontWeight FontWeight
        {
            get { return this.fontWeight; }
            set { Set(ref fontWeight, value); }
        }
        /// <summary>
        /// Text alignment
        /// </summary>
        public TextAlignment TextAlignment
        {
            get { return this.textAlignment; }
            set { Set(ref textAlignment, value); }
        }
        /// <summary>
        /// Text wrapping
        /// </summary>

        public TextWrapping TextWrapping
        {
            get { return this.textWrapping; }
            set { Set(ref textWrapping, value); }
        }


        /// <summary>
        /// Hides StyleBase.ToSvgString rather than overriding it, so a call through a StyleBase
        /// reference runs the base version. A part is appended only when it is set: non-null
        /// colors, non-zero thickness and size, a non-Normal style or weight, and a non-Left
        /// alignment.
        /// </summary>
        public string ToSvgString()
        {
            var tmp = "style=\"";

            if (Fill!=null)
            {
                tmp += $"fill:{Fill.GetRGB()};" +
                       $"fill-opacity:{Fill.GetOpacity().ToString().Replace(",", ".")};";
            }

            if (Stroke != null)
            {
                tmp += $"stroke:{Stroke.GetRGB()};" +
                       $"stroke-opacity:{Stroke.GetOpacity().ToString().Replace(",", ".")};";
            }

            if (Thickness != 0)
            {
                // Unlike StyleBase, widths and sizes here carry no px unit.
                tmp += $"stroke-width:{Thickness.ToString().Replace(",", ".")};";
            }


            if (FontName != null)
            {
                tmp += $"font-family:{FontName};";
            }

            if (FontSize != 0)
            {
                tmp += $"font-size:{FontSize.ToString().Replace(",", ".")};";
            }

            if (FontStyle !=FontStyle.Normal)
            {
                // Enum names are lowercased, so Italic becomes italic and Bold becomes bold.
                tmp += $"font-style:{FontStyle.ToString().ToLower()};";
            }

            if (FontWeight != FontWeight.Normal)
            {
                tmp += $"font-weight:{FontWeight.ToString().ToLower()};";
            }

            if (TextAlignment != TextAlignment.Left)
            {
                // Center maps to middle and Right maps to end. Any other non-Left value leaves the
                // anchor empty and writes text-anchor:;.
                string tAlign="";
                if (TextAlignment == TextAlignment.Center)
                {
                    tAlign = "middle";
                }
                if (TextAlignment == TextAlignment.Right)
                {
                    tAlign = "end";
                }
                tmp += $"text-anchor:{tAlign};";
            }

            // With nothing appended, returns an empty string instead of an empty style attribute;
            // otherwise it closes the quote. Example: with only FontSize 12 set, the result is
            // style="font-size:12;".
            if (tmp=="style=\"")
            {
                return "";
            }

            return tmp + "\"";
        }
    }
}
