/*
 * Adds device-icon figures to a path geometry through PathGeometryContext. It scales a 15-unit
 * design grid by size and offsets it by (x, y). The local function P does that mapping: with
 * x=100, y=50 and size 2, P(3, 2) becomes (106, 54). SecurityHub and Door each draw a closed
 * outline plus a second figure, and every other zone type gets a circle.
 */
using SchemeManager.Controls.Objects;
using SchemeManager.Enums;

namespace SchemeManager.Services
{
    /// <summary>
    /// Device icons drawn in a 15 * size square whose top left corner is (x, y)
    /// </summary>
    public static class PathConsts
    {
        public static void MakeDevicePath(PathGeometryContext context, ZoneTypesEnum type, double x, double y, float size)
        {
            PointObject P(double px, double py) => new PointObject(x + px * size, y + py * size);

            switch (type)
            {
                case ZoneTypesEnum.SecurityHub:
                    // control panel: box with a keypad line
                    context.BeginFigure(P(3, 2), true, true);
                    context.LineTo(P(12, 2));
                    context.LineTo(P(12, 13));
                    context.LineTo(P(3, 13));
                    // The second figure is open and unfilled, a single line segment across the
                    // box.
                    context.BeginFigure(P(5, 9), false, false);
                    context.LineTo(P(10, 9));
                    break;
                case ZoneTypesEnum.Door:
                    // door leaf with a handle
                    context.BeginFigure(P(4, 2), true, true);
                    context.LineTo(P(11, 2));
                    context.LineTo(P(11, 13));
                    context.LineTo(P(4, 13));
                    // The handle is a separate filled, closed square one grid unit on a side.
                    context.BeginFigure(P(8.5, 7), true, true);
                    context.LineTo(P(9.5, 7));
                    context.LineTo(P(9.5, 8));
                    context.LineTo(P(8.5, 8));
                    break;
                default:
                    // sensor: circle
                    context.BeginFigure(P(3.5, 7.5), true, true);
                    // Both end points lie 8 grid units apart and each radius is 4 units, so each
                    // arc is a semicircle. Together the two arcs form a circle centred at grid
                    // point (7.5, 7.5).
                    context.ArcTo(P(11.5, 7.5), 4 * size, 4 * size, 0, false, true);
                    context.ArcTo(P(3.5, 7.5), 4 * size, 4 * size, 0, false, true);
                    break;
            }
        }
    }
}
