/*
 * Bitmap placed on the scheme between two corner points, TopLeft and BottomRight, with an Avalonia
 * Image control created in the constructor. Drawing goes through the Painter inside the base
 * transform, moving shifts both corners unless LockImage is set, and hit testing is a strict
 * rectangle test. SVG export writes an image element sized from the corners, optionally wrapped in
 * a substrate group.
 */
using System;
using System.Collections.Generic;

namespace SchemeManager.Controls.Objects
{
    public class ImageObject : ObjectBase
    {
        #region Propertis

        private PointObject topLeft;
        private PointObject bottomRight;
        private double offsetX;
        private double offsetY;
        private string fileName;
        private string path;
        private bool lockImage;

        public PointObject TopLeft { get => topLeft; set => this.Set(ref topLeft, value); }

        public PointObject BottomRight { get => bottomRight; set => this.Set(ref bottomRight, value); }

        public double OffsetX { get => offsetX; set => this.Set(ref offsetX, value); }

        public double OffsetY { get => offsetY; set => this.Set(ref offsetY, value); }

        public Avalonia.Controls.Image Image { get; set; }

        public bool IsSubstrate { get; set; }
        public string FileName { get => fileName; set => this.Set(ref fileName, value); }

        public string Path { get => path; set => this.Set(ref path, value); }

        public string Url { get; set; }
        #endregion

        #region Method
        public ImageObject()
        {
            Image = new Avalonia.Controls.Image();
            Type = Enums.ObjectTypesEnum.Image;
        }

        public override object Copy() { throw new NotImplementedException(); }

        public bool LockImage { get => lockImage; set => this.Set(ref lockImage, value); }

        #region Public

        public override void Draw(object dc, Services.Painter painter, double dx, double dy)
        {
            object state = BeginTransform(dc, painter);
            painter.Draw(dc, this, dx, dy);
            EndTransform(dc, painter, state);
        }

        public override IEnumerable<PointObject> GetPoints()
        {
            yield return TopLeft;
            yield return BottomRight;
            yield break;
        }

        /// <summary>
        /// A point counts as inside when it lies strictly between the corners on both axes, either
        /// with both axes ascending from TopLeft to BottomRight or with both descending; a point
        /// exactly on an edge is not contained.
        /// </summary>
        public override bool CheckContains(PointObject point)
        {
            if ((point.X > topLeft.X && point.X < bottomRight.X && point.Y > topLeft.Y && point.Y < bottomRight.Y)
                || (point.X < topLeft.X && point.X > bottomRight.X && point.Y < topLeft.Y && point.Y > bottomRight.Y))
                return true;
            return false;
        }

        public override void Move(double dx, double dy)
        {
            // With LockImage set, both corners stay put, so the image cannot be dragged.
            if (!LockImage)
            {
                TopLeft.Move(dx, dy);
                BottomRight.Move(dx, dy);
            }
        }

        #endregion
        #region ToSvg
        /// <summary>
        /// Width and height are corner differences: TopLeft (10,20) and BottomRight (110,70) give
        /// width 100 and height 50. Invariant formatting keeps a dot as the decimal separator
        /// whatever the current culture. IsSubstrate adds the surrounding substrate group.
        /// </summary>
        public override string ToSvgString()
        {
            string svgMarkup = "";
            if (IsSubstrate)
                svgMarkup += "<g class=\"substrate\">";
            svgMarkup += FormattableString.Invariant($"<image href=\"{FileName}\" x=\"{TopLeft.X}\" y=\"{TopLeft.Y}\" height=\"{(BottomRight.Y - TopLeft.Y)}\" width=\"{(BottomRight.X - TopLeft.X)}\"/>");
            if (IsSubstrate)
                svgMarkup += "</g>";
            return svgMarkup;
        }

        /// <summary>
        /// Produces the same markup as the parameterless overload, but href comes from the given
        /// path instead of FileName.
        /// </summary>
        public string ToSvgString(string path)
        {
            string svgMarkup = "";
            if (IsSubstrate)
                svgMarkup += "<g class=\"substrate\">";
            svgMarkup += FormattableString.Invariant($"<image href=\"{path}\" x=\"{TopLeft.X}\" y=\"{TopLeft.Y}\" height=\"{(BottomRight.Y - TopLeft.Y)}\" width=\"{(BottomRight.X - TopLeft.X)}\"/>");
            if (IsSubstrate)
                svgMarkup += "</g>";
            return svgMarkup;
        }
        #endregion

        #endregion
    }
}
