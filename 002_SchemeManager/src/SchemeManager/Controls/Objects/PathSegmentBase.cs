/*
 * Gives path segments the change-notifying ModelBase plus the three members each segment must
 * supply: its handle points, an in-place move and its SVG command text.
 */
using System.Collections.Generic;
using SchemeManager.Interfaces;
using SchemeManager.Models;

namespace SchemeManager.Controls.Objects
{
    public abstract class PathSegmentBase : ModelBase, IPathSegment
    {
        public abstract IEnumerable<PointObject> GetPoints();

        public abstract void Move(double dx, double dy);

        public abstract string ToSvgString();
    }
}
