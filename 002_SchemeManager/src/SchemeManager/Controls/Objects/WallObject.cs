/*
 * A straight wall between two points, with a thickness, an outline PathObject and a collection of
 * wall units, such as windows, as children. Drawing renders the wall, then each child, then the
 * endpoint handles when the wall is selected and not part of a building. Hit-testing and SVG
 * export go through the outline path, and moving shifts only the two endpoints.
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
using System.Collections.ObjectModel;
using System.Text;
using System.Linq;

namespace SchemeManager.Controls.Objects
{
    public class WallObject : ObjectBase
    {
        PointObject startPoint;
        PointObject endPoint;
        double width;
        double offsetX;
        double offsetY;
        PathObject path;

        /// <summary>
        /// Начальная точка стены
        /// </summary>
        public PointObject StartPoint
        {
            get { return startPoint; }
            set { Set(ref startPoint, value); }
        }

        /// <summary>
        /// Конечная точка стены
        /// </summary>
        public PointObject EndPoint
        {
            get { return endPoint; }
            set { Set(ref endPoint, value); }
        }

        /// <summary>
        /// Ширина стены
        /// </summary>
        public double Width
        {
            get { return width; }
            set { Set(ref width, value); }
        }

        /// <summary>
        /// Смещение по X
        /// </summary>
        public double OffsetX
        {
            get { return offsetX; }
            set { Set(ref offsetX, value); }
        }

        /// <summary>
        /// Смещение по Y
        /// </summary>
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

        public double Length
        {
            get
            {
                // The Euclidean distance between the endpoints, so (0,0) to (3,4) gives 5. Windows
                // divide by it, so on a zero-length wall their positions become non-finite.
                return Math.Sqrt(Math.Pow(endPoint.X - startPoint.X, 2) + Math.Pow(endPoint.Y - startPoint.Y, 2));
            }
        }

        ObservableCollection<IWallUnit> children = new ObservableCollection<IWallUnit>();

        public WallObject() : base()
        {
            Type = ObjectTypesEnum.Wall;
        }

        public ObservableCollection<IWallUnit> Children
        {
            get { return children; }
            set
            {
                Set(ref children, value);
            }
        }

        public override object Copy()
        {
            throw new NotImplementedException();
        }

        public override void Draw(object dc, Painter painter, double dx, double dy)
        {
            object oldTransform = BeginTransform(dc, painter);

            painter.Draw(dc, this, dx, dy);
            // Each child is cast to IObject, and the as-cast yields null for a unit that is not
            // one, so every child must also implement IObject.
            foreach (var item in Children)
            {
                (item as IObject).Draw(dc, painter, dx, dy);
            }
            // Skips the endpoint handles for a wall owned by any BuildingObject on the page's
            // layer at index 1, so they show only for a selected free-standing wall.
            if (!painter.Manager.CurrentPage.ObjectsLayers[1].Objects.Any(o => o is BuildingObject && (o as BuildingObject).Walls.Contains(this)) && painter.Manager.CurrentPage.SelectedObject == this)
            {
                StartPoint.Draw(dc, painter, dx, dy);
                EndPoint.Draw(dc, painter, dx, dy);
            }

            EndTransform(dc, painter, oldTransform);
        }

        public override IEnumerable<PointObject> GetPoints()
        {
            yield return StartPoint;
            yield return EndPoint;
        }


        public override bool CheckContains(PointObject point)
        {
            // A wall with no outline path cannot be hit.
            return path != null && Path.CheckContains(point);
        }

        public override void Move(double dx, double dy)
        {
            // Windows follow the wall on their own, since their Position is derived from these
            // endpoints and their fraction along the wall.
            startPoint.Move(dx, dy);
            endPoint.Move(dx, dy);
        }

        public override string ToSvgString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            // Writes the outline first, then each child's markup, all inside one group; Path must
            // be set.
            stringBuilder.Append("<g class=\"wall\" >");
                stringBuilder.Append(Path.ToSvgString());
                if (children.Count() > 0)
                {
                    foreach (var child in children)
                    {
                        stringBuilder.Append(child.ToSvgString());
                    }
                }
            stringBuilder.Append("</g>");
            return stringBuilder.ToString();
        }
    }
}
