/*
 * A unit on a wall whose Position is derived from its Parent wall and its PositionOnWall fraction,
 * with visibility and placement flags and SVG export.
 */
using SchemeManager.Controls.Objects;

namespace SchemeManager.Interfaces
{
    public interface IWallUnit
    {
        PointObject Position { get; }
        double PositionOnWall { get; set; }
        WallObject Parent { get; set; }
        bool Pasted { get;  set; }
        bool CanDraw { get; }
        bool IsVisible { get; set; }
        string ToSvgString();
    }
}
