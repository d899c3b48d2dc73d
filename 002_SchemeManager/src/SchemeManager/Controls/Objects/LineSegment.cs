/*
 * Represents a straight path step to one end point, with a stroke flag. Its handle, its move and
 * its SVG output all go through that single PointObject.
 */
using System.Collections.Generic;
using Avalonia;
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;
using SchemeManager.Services;
using SchemeManager.Models;

namespace SchemeManager.Controls.Objects
{
    public class LineSegment : PathSegmentBase, IPathSegment
    {
        PointObject point;
        bool isStroked;

        public LineSegment(PointObject point, bool isStroked = true)
        {
            Point = point;
            IsStroked = isStroked;
        }

        /// <summary>
        /// A call that passes only a point binds to this overload rather than to the one with the
        /// default argument, so IsStroked stays false here.
        /// </summary>
        public LineSegment(PointObject point)
        {
            Point = point;
        }

        public PointObject Point
        {
            get { return point; }
            set { Set(ref point, value); }
        }

        public bool IsStroked
        {
            get { return isStroked; }
            set { Set(ref isStroked, value); }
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
            // Point (10.5, 20) yields "L10.5,20".
            return $"L{Point.ToSvgString()}";
        }
    }
}
