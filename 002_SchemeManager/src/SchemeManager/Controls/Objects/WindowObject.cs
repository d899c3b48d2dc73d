/*
 * Models a window placed on a wall by a single fraction and derives its drawing point, visibility,
 * movement and SVG output from it. The fraction is measured from the wall's EndPoint: setting
 * AbsolutePosition or Parent turns a point into that fraction by its distance to EndPoint divided
 * by Parent.Length. Position turns the fraction back into a point on the wall line. CanDraw uses
 * Position to hide the window when it sits near a visible sibling or near a wall end. Drawing goes
 * through the painter inside a transform, hit testing goes to Path, and SVG export wraps Path in a
 * group.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;
using Point = Avalonia.Point;

namespace SchemeManager.Controls.Objects
{
    public class WindowObject : ObjectBase, IWallUnit
    {
        /// <summary>
        /// Last point given to AbsolutePosition, kept as given, while Position is rebuilt on the
        /// wall line from the fraction.
        /// </summary>
        PointObject absolutePosition;
        StyleBase styleIfSelected;
        double width;
        double offsetX;
        double offsetY;
        PathObject path;
        WallObject parent;
        bool pasted;
        bool isVisible;
        /// <summary>
        /// Fraction of the wall counted back from EndPoint: 0 maps to EndPoint and 1 maps to
        /// StartPoint.
        /// </summary>
        double positionOnWall;

        /// <summary>
        /// Позиция на стене
        /// </summary>
        public PointObject Position
        {
            get
            {
                // Without a wall there is nothing to place the window on, so GetPoints can yield
                // null.
                if (Parent == null)
                {
                    return null;
                }
                var wallVector = new Avalonia.Vector(Parent.EndPoint.X - Parent.StartPoint.X, Parent.EndPoint.Y - Parent.StartPoint.Y);
                // Scales the wall vector by (1 - positionOnWall); e.g. Start (0,0), End (100,0)
                // and positionOnWall 0.25 give (75,0).
                var realWallVector = new PointObject(wallVector.X - wallVector.X * positionOnWall, wallVector.Y - wallVector.Y * positionOnWall);
                return new PointObject(Parent.StartPoint.X + realWallVector.X, Parent.StartPoint.Y + realWallVector.Y);
            }
        }

        /// <summary>
        /// Абсолютная позиция на стене
        /// </summary>
        public PointObject AbsolutePosition
        {
            get { return absolutePosition; }
            set 
            {
                Set(ref absolutePosition, value);
                if (Parent != null)
                {
                    // Uses straight-line distance to EndPoint rather than a projection, so a point
                    // off the wall still maps to a fraction; e.g. (75,0) on a wall ending at
                    // (100,0) with Length 100 gives 0.25.
                    var vector = new Avalonia.Vector(value.X - Parent.EndPoint.X, value.Y - Parent.EndPoint.Y);
                    PositionOnWall = vector.Length / Parent.Length;
                }
            }
        }


        public WindowObject() : base()
        {
            Type = ObjectTypesEnum.Window;
            StyleIfSelected = new StyleBase()
            {
                Fill = ArgbColorModel.FromUInt32(0xDD44AAFF),
                Stroke = ArgbColorModel.FromUInt32(0xFFCCCCCC),
                Thickness = 0.1
            };
        }


        public StyleBase StyleIfSelected
        {
            get { return styleIfSelected; }
            set { Set(ref styleIfSelected, value); }
        }
        public double Width
        {
            get { return width; }
            set { Set(ref width, value); }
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

        public PathObject Path
        {
            get { return path; }
            set { Set(ref path, value); }
        }

        public WallObject Parent
        {
            get { return parent; }
            set 
            {
                Set(ref parent, value);
                if (AbsolutePosition != null && value != null)
                {
                    // Re-expresses the stored absolute point against the new wall, so Position
                    // follows the new parent.
                    var vector = new Avalonia.Vector(AbsolutePosition.X - value.EndPoint.X, AbsolutePosition.Y - value.EndPoint.Y);
                    PositionOnWall = vector.Length / Parent.Length;
                }
            }
        }

        public bool Pasted
        {
            get { return pasted; }
            set { Set(ref  pasted, value); }
        }

        public bool CanDraw
        {
            get
            {
                // The getter also writes IsVisible: a window within 50 units of an already visible
                // sibling is hidden, so siblings checked earlier keep their place.
                foreach (var item in Parent.Children)
                {
                    if (item == this)
                    {
                        continue;
                    }
                    else
                    {
                        var vector = new Avalonia.Vector(item.Position.X - Position.X, item.Position.Y - Position.Y);
                        if (vector.Length < 50 && item.IsVisible)
                        {
                            IsVisible = false;
                            return false;
                        }
                    }
                }
                // With no close sibling, the window is visible only when it is more than 25 units
                // from both wall ends.
                var vector1 = new Avalonia.Vector(Position.X - Parent.StartPoint.X, Position.Y - Parent.StartPoint.Y);
                var vector2 = new Avalonia.Vector(Position.X - Parent.EndPoint.X, Position.Y - Parent.EndPoint.Y);
                IsVisible = vector1.Length > 25 && vector2.Length > 25;
                return IsVisible;
            }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set { Set(ref isVisible, value); }
        }

        public double PositionOnWall
        {
            get { return positionOnWall; }
            set 
            { 
                Set(ref positionOnWall, value);
            }
        }


        public override object Copy()
        {
            throw new NotImplementedException();
        }

        public override void Draw(object dc, Painter painter, double dx, double dy)
        {
            // The transform returned here must be handed back to EndTransform so later drawing is
            // not affected.
            object oldTransform = BeginTransform(dc, painter);
            painter.Draw(dc, this, dx, dy);
            EndTransform(dc, painter, oldTransform);

        }

        public override IEnumerable<PointObject> GetPoints()
        {
            // Yields one point, the on-wall position, which is null when there is no Parent.
            yield return Position;
        }

        public override bool CheckContains(PointObject point)
        {
            // Hit testing depends on Path having been set.
            return Path.CheckContains(point);
        }

        public override void Move(double dx, double dy)
        {
            // Goes through AbsolutePosition so the shifted point becomes a new fraction; e.g.
            // Position (75,0) and dx -10 on a wall ending at (100,0) with Length 100 give 0.35,
            // then Position (65,0).
            AbsolutePosition = new PointObject(Position.X + dx, Position.Y + dy);
        }

        public override string ToSvgString()
        {
            // When the path shows the selection style, exports it with the normal Style and puts
            // the selection style back afterwards, so the on-screen state is unchanged.
            var change = Path.Style == StyleIfSelected;
            if (change)
            {
                Path.Style = Style;
            }
            string result = $"<g class=\"window\">" +
                Path.ToSvgString() +
                "</g>";

            if (change)
            {
                path.Style = StyleIfSelected;
            }

            return result;
        }
    }
}
