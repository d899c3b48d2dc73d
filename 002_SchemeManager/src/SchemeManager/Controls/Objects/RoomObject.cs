/*
 * Groups a list of walls into one room object and hands most work to them: drawing, moving,
 * hit-testing, handle points and SVG export each loop over Walls. New walls come from an
 * ObjectsCreator, and when the shared wall width changes it is pushed down to every wall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Media;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;

namespace SchemeManager.Controls.Objects
{
    public class RoomObject : ObjectBase
    {
        List<WallObject> walls;
        PointObject startPoint;
        double offsetX;
        double offsetY;
        double wallWidth;
        PathObject sectionObject;
        /// <summary>
        /// Set only by the constructor that takes an ObjectsCreator. AddWall needs it, so a room
        /// made with the parameterless constructor cannot add walls.
        /// </summary>
        ObjectsCreator creator;

        /// <summary>
        /// Все стены, входящие в помещение
        /// </summary>
        public List<WallObject> Walls
        {
            get { return walls; }
            set { Set(ref walls, value); }
        }

        /// <summary>
        /// Начало помещения
        /// </summary>
        public PointObject StartPoint
        {
            get { return startPoint; }
            set { Set(ref startPoint, value); }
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

        public double WallWidth
        {
            get { return wallWidth; }
            set 
            { 
                Set(ref wallWidth, value);
                // Walls must already be assigned, since the setter iterates it. Each wall's Width
                // is overwritten with the new value.
                foreach (var wall in Walls)
                {
                    wall.Width = value;
                }
            }
        }

        public RoomObject() : base()
        {
            Type = ObjectTypesEnum.Room;
        }

        public WallObject AddWall(double x, double y)
        {
            // The new wall gets the room's current WallWidth and Style and is appended to Walls,
            // which must not be null.
            var wall = creator.CreateWall(x, y, WallWidth, Style);
            Walls.Add(wall);
            return wall;
        }

        public PathObject SectionObject
        {
            get { return sectionObject; }
            set { Set(ref sectionObject, value); }
        }

        public override object Copy()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This constructor stores the creator but, unlike the parameterless one, does not assign
        /// Type.
        /// </summary>
        public RoomObject(ObjectsCreator crtr)
        {
            creator = crtr;
        }

        public override void Draw(object dc, Painter painter, double dx, double dy)
        {
            object oldTransform = BeginTransform(dc, painter);
            foreach (var wall in Walls)
            {
                wall.Draw(dc, painter, dx, dy);
            }
            // When the room is the page's selected object, the endpoints of every wall are drawn
            // as handles inside the room's transform.
            if (painter.Manager.CurrentPage.SelectedObject == this)
            {
                foreach (var wall in GetPoints())
                {
                    wall.Draw(dc, painter, dx, dy);
                }
            }
            EndTransform(dc, painter, oldTransform);
        }

        public override IEnumerable<PointObject> GetPoints()
        {
            // Yields two points per wall, in wall order, so a room with three walls gives six
            // handles.
            foreach (var wall in Walls)
            {
                yield return wall.StartPoint;
                yield return wall.EndPoint;
            }
        }

        public override bool CheckContains(PointObject point)
        {
            // Returns true as soon as any wall reports the point; a room with no walls contains
            // nothing.
            foreach (var wall in walls)
            {
                if (wall.CheckContains(point))
                {
                    return true;
                }
            }
            return false;
        }

        public override void Move(double dx, double dy)
        {
            foreach (var wall in Walls)
            {
                wall.Move(dx, dy);
            }
        }

        public override string ToSvgString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            // Wraps the walls in one SVG group, with each wall's markup followed by a space; an
            // empty room gives just the empty group.
            stringBuilder.Append("<g name=\"room\" >");
            foreach (var wall in Walls)
            {
                stringBuilder.Append(wall.ToSvgString());
                stringBuilder.Append(" ");
            }
            stringBuilder.Append("</g>");
            return stringBuilder.ToString();
        }
    }
}
