/*
 * A text label whose bounding box gets its bottom-right corner from Avalonia's FormattedText.
 * GetFormattedText builds that layout lazily and caches it. Changing Text drops the cache and
 * re-measures, changing FontSize re-applies the font to the cache, and UpdateSize stretches
 * BottomRight from TopLeft by the measured width and height. When SizeByDisplay is set,
 * CreateTypeface divides the font size by the painter's zoom so the text keeps a constant
 * on-screen size.
 */
using Avalonia;
using Avalonia.Media;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SchemeManager.Controls.Objects
{
    public class TextObject : ObjectBase
    {
        PointObject topLeft;
        PointObject bottomRight;
        double offsetX;
        double offsetY;
        string text;
        double fontSize;
        public Manager manager;
        /// <summary>
        /// The cached layout; null means it has not been built yet or has been invalidated.
        /// </summary>
        FormattedText formattedText;

        public PointObject TopLeft
        {
            get { return topLeft; }
            set { Set(ref topLeft, value); }
        }

        public PointObject BottomRight
        {
            get { return bottomRight; }
            set { Set(ref bottomRight, value); }
        }

        public double OffsetX
        {
            get { return offsetX; }
            set { Set(ref offsetX, value); }
        }

        public double OffsetY
        {
            get { return offsetY; }
            set { Set(ref offsetY, value); }
        }

        public string Text
        {
            get { return text; }
            set 
            {
                Set(ref text, value);
                // Re-measures only if a layout was already built; UpdateSize then rebuilds it
                // through GetFormattedText with the new text.
                if (formattedText != null)
                {
                    formattedText = null;
                    UpdateSize();
                }

            }
        }
        public double FontSize
        {
            get { return fontSize; }
            set 
            { 
                Set(ref fontSize, value);
                // Skipped until a layout exists and a manager is attached, because the zoom is
                // read from manager.Painter.
                if (formattedText != null && manager != null)
                {
                    CreateTypeface(manager.Painter.Zoom);
                    UpdateSize();
                }
            }
        }
        public bool SizeByDisplay { get; set; }

        public Typeface typeface = new Typeface("Arial", style: FontStyle.Normal, weight: FontWeight.Normal);

        public TextObject() : base()
        {
            Type = ObjectTypesEnum.Text;
        }

        public void CreateTypeface(double zoom)
        {
            // With SizeByDisplay set, FontSize 14 at zoom 2 becomes 7, which the zoom scales back
            // to 14 on screen.
            double realFontSize = SizeByDisplay ? FontSize / zoom : FontSize;
            typeface = new Typeface("Arial", style: FontStyle.Normal, weight: FontWeight.Normal);
            if (formattedText != null)
            {
                formattedText.SetFontTypeface(typeface);
                formattedText.SetFontSize(realFontSize);
            }
        }

        public void UpdateSize()
        {
            // BottomRight must already exist. Both calls return the same cached layout, so width
            // and height come from one measurement.
            BottomRight.X = TopLeft.X + GetFormattedText().Width;
            BottomRight.Y = TopLeft.Y + GetFormattedText().Height;
        }

        public FormattedText GetFormattedText()
        {
            if (formattedText == null)
            {
                var typeface = this.typeface;
                // A new layout uses FontSize directly, not the zoom-adjusted size, and null text
                // is measured as an empty string.
                formattedText = new FormattedText(Text ?? "", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, null)
                {
                    TextAlignment = TextAlignment.Left,
                };
            }
            return formattedText;
        }
        public Typeface GetTypeface()
        {
            return this.typeface;
        }

        public override bool CheckContains(PointObject point)
        {
            // A strict inside test for the two orderings where TopLeft is above-left or
            // below-right of BottomRight; points on an edge count as outside.
            if (point.X > topLeft.X && point.X < bottomRight.X && point.Y > topLeft.Y && point.Y < bottomRight.Y ||
                point.X < topLeft.X && point.X > bottomRight.X && point.Y < topLeft.Y && point.Y > bottomRight.Y)
            {
                return true;
            }
            return false;
        }

        public override object Copy()
        {
            throw new NotImplementedException();
        }

        public override void Draw(object dc, Painter painter, double dx, double dy)
        {
            painter.Draw(dc, this, dx, dy);
        }

        public override IEnumerable<PointObject> GetPoints()
        {
            yield return TopLeft;
            yield return BottomRight;
        }

        public override void Move(double dx, double dy)
        {
            TopLeft.Move(dx, dy);
            BottomRight.Move(dx, dy);
        }

        public override string ToSvgString()
        {
            string style = "";
            // A font size of 14 is treated as the default and gets no font-size attribute; a size
            // of 20 gives font-size="20px".
            if (FontSize != 14)
            {
                style = $" font-size=\"{FontSize.ToString(CultureInfo.InvariantCulture)}px\"";
            }
            return $"<text x=\"{TopLeft.X.ToString(CultureInfo.InvariantCulture)}\" y=\"{TopLeft.Y.ToString(CultureInfo.InvariantCulture)}\"{style}>{Text}</text>";
        }
    }
}
