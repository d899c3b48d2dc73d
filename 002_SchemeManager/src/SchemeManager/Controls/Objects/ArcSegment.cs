/*
 * Holds one elliptical arc step of a path: the end point plus the radii, rotation and large-arc
 * flag, and each setter goes through Set so changes raise notifications. GetPoints exposes only
 * the end point as a handle, Move shifts that point in place, and ToSvgString writes an SVG arc
 * command.
 */
using System.Collections.Generic;
using Avalonia;
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;
using SchemeManager.Services;
using SchemeManager.Models;
using SchemeManager.Enums;
using Avalonia.Media;

namespace SchemeManager.Controls.Objects
{
    public class ArcSegment : PathSegmentBase, IPathSegment
    {
        PointObject point;
        bool isLargeArc;
        bool isStroked;
        double rotationAngle;
        double width;
        double height;

        public PointObject Point
        {
            get { return point; }
            set { Set(ref point, value); }
        }

        public bool IsLargeArc
        {
            get { return isLargeArc; }
            set { Set(ref isLargeArc, value); }
        }

        public bool IsStroked
        {
            get { return isStroked; }
            set { Set(ref isStroked, value); }
        }

        public double RotationAngle
        {
            get { return rotationAngle; }
            set { Set(ref rotationAngle, value); }
        }

        public double Width
        {
            get { return width; }
            set { Set(ref width, value); }
        }

        public double Height
        {
            get { return height; }
            set { Set(ref height, value); }
        }


        public override IEnumerable<PointObject> GetPoints()
        {
            yield return Point;
        }

        public override void Move(double dx, double dy)
        {
            Point.Move(dx, dy);
        }

        public override string ToSvgString()
        {
            // Numbers use invariant culture so decimals stay as dots. For Width 50, Height 30,
            // angle 0, large arc and point (100,20) this gives "A50,30 0 1 0 100,20". The sweep
            // flag is always written as 0, and PointObject rounds the end point to two decimals.
            return $"A{Width.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
                $"{Height.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                $" {RotationAngle.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                $" {(IsLargeArc ? "1" : "0")} 0" +
                $" {Point.ToSvgString()}";
        }
    }
}
