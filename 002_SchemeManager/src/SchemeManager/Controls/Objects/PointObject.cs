/*
 * A mutable 2D point that is both a drawable scheme object and a handle. It moves in place,
 * renders through the painter inside its transform, and serialises as "x,y". The static
 * IsPointsEqual helpers test whether two points, either PointObject or Avalonia Point, lie within
 * a tolerance of each other.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;

namespace SchemeManager.Controls.Objects
{
    public class PointObject : ObjectBase
    {
        public double X { get; set; }
        public double Y { get; set; }

        public PointObject(double x, double y) : base()
        {
            X = x;
            Y = y;
            // An identity matrix, so a new point draws untransformed.
            Transform = new Matrix(1, 0, 0, 1, 0, 0);
        }

        public PointObject() : base()
        {
            X = 0;
            Y = 0;
            Transform = new Matrix(1, 0, 0, 1, 0, 0);
        }

        public Point ToStruct()
        {
            return new Point(X, Y);
        }


        /// <summary>
        /// Tests a square box, not a circle: each axis may differ by at most radius, with the
        /// bounds included. With radius 5, (10,10) and (15,14) match, but (10,10) and (16,10) do
        /// not.
        /// </summary>
        public static bool IsPointsEqual(PointObject point1, PointObject point2, int radius)
        {
            return point1.X <= point2.X + radius && point1.X >= point2.X - radius && point1.Y <= point2.Y + radius && point1.Y >= point2.Y - radius;
        }

        public static bool IsPointsEqual(PointObject point1, PointObject point2, double radius)
        {
            return point1.X <= point2.X + radius && point1.X >= point2.X - radius && point1.Y <= point2.Y + radius && point1.Y >= point2.Y - radius;
        }

        /// <summary>
        /// The same test with a fixed tolerance of 5 units on each axis.
        /// </summary>
        public static bool IsPointsEqual(PointObject point1, PointObject point2)
        {
            return point1.X <= point2.X + 5 && point1.X >= point2.X - 5 && point1.Y <= point2.Y + 5 && point1.Y >= point2.Y - 5;
        }

        public static bool IsPointsEqual(Point point1, Point point2, int radius)
        {
            return point1.X <= point2.X + radius && point1.X >= point2.X - radius && point1.Y <= point2.Y + radius && point1.Y >= point2.Y - radius;
        }

        public static bool IsPointsEqual(Point point1, Point point2)
        {
            return point1.X <= point2.X + 5 && point1.X >= point2.X - 5 && point1.Y <= point2.Y + 5 && point1.Y >= point2.Y - 5;
        }

        public override object Copy()
        {
            throw new NotImplementedException();
        }

        public override void Draw(object dc, Painter painter, double dx, double dy)
        {
            // Wrapping the call in BeginTransform and EndTransform applies this object's Transform
            // only while it draws, then restores the previous transform.
            object oldTransform = BeginTransform(dc, painter);
            painter.Draw(dc, this, dx, dy);
            EndTransform(dc, painter, oldTransform);

        }

        public override IEnumerable<PointObject> GetPoints()
        {
            // A point is its own single handle.
            yield return this;
        }


        public override bool CheckContains(PointObject point)
        {
            throw new NotImplementedException();
        }

        public override void Move(double dx, double dy)
        {
            X += dx;
            Y += dy;
        }

        public override string ToSvgString()
        {
            // Both coordinates are rounded to two decimals in invariant culture, so (10.456, 3)
            // gives "10.46,3".
            return $"{Math.Round(X,2).ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
                $"{Math.Round(Y,2).ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        }
    }
}
