/*
 * One step of a path figure, with its handle points, an in-place move and its SVG command.
 */
using SchemeManager.Controls.Objects;
using System.Collections.Generic;

namespace SchemeManager.Interfaces
{
    public interface IPathSegment
    {
        IEnumerable<PointObject> GetPoints();

        void Move(double dx, double dy);

        string ToSvgString();
    }
}
