/*
 * An axis-aligned rectangle defined by two corner points, which also serves as a grid rectangle
 * when IsGrid is set. It draws through the painter inside its transform. When it is the current
 * page's selected object and not a grid, it also draws its two corners as handles. Moving shifts
 * both corners in place, and hit-testing and SVG export read the same two corners.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;

namespace SchemeManager.Controls.Objects
{
    public class RectangleObject : ObjectBase
    {
        PointObject topLeft;
        PointObject bottomRight;
        double offsetX;
        double offsetY;
        bool drawGrid;
        bool drawByGrid;
        /// <summary>
        /// Must be assigned before DrawGrid is set, because that setter calls Invalidate through
        /// it.
        /// </summary>
        public Manager manager;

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

        public bool IsGrid { get; set; }

        public bool DrawGrid
        {
            get { return drawGrid; }
            set 
            {
                Set(ref drawGrid, value);
                // Asks the manager to redraw at once so the grid toggle shows. The
                // null-conditional operator guards only the delegate, not manager itself.
                manager.Invalidate?.Invoke(); 
            }
        }
        public bool DrawByGrid
        {
            get { return drawByGrid; }
            set
            {
                Set(ref drawByGrid, value);
            }
        }
        public RectangleObject() : base()
        {
            Type = ObjectTypesEnum.Rectangle;
        }


        public override object Copy()
        {
            throw new NotImplementedException();
        }

        public override void Draw(object dc, Painter painter, double dx, double dy)
        {
            object oldTransform = BeginTransform(dc, painter);
            painter.Draw(dc, this, dx, dy);
            EndTransform(dc, painter, oldTransform);

            // Corner handles appear only for the page's selected object. They are drawn after
            // EndTransform, so they sit outside the object's transform.
            if (!IsGrid && painter.Manager.CurrentPage.SelectedObject == this)
            {
                foreach (var point in GetPoints())
                {
                    point.Draw(dc, painter, dx, dy);
                }
            }
        }

        public override IEnumerable<PointObject> GetPoints()
        {
            yield return TopLeft;
            yield return BottomRight;
        }


        public override bool CheckContains(PointObject point)
        {
            // Uses strict comparisons in all four corner orderings, so a point is inside whichever
            // diagonal TopLeft and BottomRight form, and a point on an edge counts as outside.
            // With corners (0,0) and (10,10), (5,5) is inside and (10,5) is not.
            if (point.X > topLeft.X && point.X<bottomRight.X && point.Y>topLeft.Y && point.Y<bottomRight.Y ||
                point.X < topLeft.X && point.X>bottomRight.X && point.Y<topLeft.Y && point.Y>bottomRight.Y ||
                point.X < topLeft.X && point.X > bottomRight.X && point.Y > topLeft.Y && point.Y < bottomRight.Y ||
                 point.X > topLeft.X && point.X < bottomRight.X && point.Y < topLeft.Y && point.Y > bottomRight.Y)
            {
                return true;
            }
            return false;
        }

        public override void Move(double dx, double dy)
        {
            TopLeft.X += dx;
            TopLeft.Y += dy;

            BottomRight.X += dx;
            BottomRight.Y += dy;
        }

        public override string ToSvgString()
        {
            // Position keeps two decimals. Height and width are rounded to whole numbers with
            // Math.Round's default round-to-even rule, so a width of 2.5 is written as 2.
            return $"<rect " +
                $"x=\"{Math.Round(TopLeft.X, 2).ToString(CultureInfo.InvariantCulture)}\" " +
                $"y=\"{Math.Round(TopLeft.Y, 2).ToString(CultureInfo.InvariantCulture)}\" " +
                $"height=\"{Math.Round(BottomRight.Y - TopLeft.Y).ToString(CultureInfo.InvariantCulture)}\" " +
                $"width=\"{Math.Round(BottomRight.X - TopLeft.X).ToString(CultureInfo.InvariantCulture)}\" " +
                $"{Style.ToSvgString()}/>";
        }
        /// <summary>
        /// Produces the same markup as ToSvgString but takes the style attributes from the given
        /// style instead of the object's own.
        /// </summary>
        public string ToSvgString(StyleBase styleToSave)
        {
            return $"<rect " +
                $"x=\"{Math.Round(TopLeft.X, 2).ToString(CultureInfo.InvariantCulture)}\" " +
                $"y=\"{Math.Round(TopLeft.Y, 2).ToString(CultureInfo.InvariantCulture)}\" " +
                $"height=\"{Math.Round(BottomRight.Y - TopLeft.Y).ToString(CultureInfo.InvariantCulture)}\" " +
                $"width=\"{Math.Round(BottomRight.X - TopLeft.X).ToString(CultureInfo.InvariantCulture)}\" " +
                $"{styleToSave.ToSvgString()}/>";
        }
    }

}
