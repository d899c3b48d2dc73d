/*
 * Editor tool that slides a door or window along the wall under the pointer and places it on a
 * left click. One pending unit is kept at all times: setting `UnitType` builds a new one, and
 * placing it starts the next. `Move` re-parents the unit between walls, sets its relative position
 * and, for doors, the side. Middle click switches between door and window, and right click flips a
 * door's `Right` flag.
 */
using SchemeManager.Controls.Objects;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models.Args;
using SchemeManager.Models.StyleModels;
using System;

namespace SchemeManager.Models.Tools
{
    public class WallUnitTool : ModelBase, ITool
    {
        private Manager manager;

        /// <summary>
        /// The pending unit that follows the pointer; it is replaced after each placement and on
        /// every change of `UnitType`.
        /// </summary>
        IWallUnit unit;

        /// <summary>
        /// The wall the pending unit was last attached to, used to detach it when it moves
        /// elsewhere or is reset.
        /// </summary>
        WallObject wall;

        WallUnitTypesEnum unitType;

        public string Title => "Проем";

        StyleBase windowStyle = new StyleBase
        {
            Fill = ArgbColorModel.FromUInt32(0xAAAAEEFF),
            Stroke = ArgbColorModel.FromUInt32(0xFFCCCCCC),
            Thickness = 0.1,
        };

        StyleBase doorStyle = new StyleBase
        {
            Fill = ArgbColorModel.FromUInt32(0xCCFFFFFF),
            Stroke = ArgbColorModel.FromUInt32(0xFF222222),
            Thickness = 1
        };

        public WallUnitTypesEnum UnitType
        {
            get => unitType;
            // The new unit is built before the value is stored; the old pending unit is not
            // removed from its wall here.
            set
            {
                unit = CreateUnit(value);
                Set(ref unitType, value);
            }
        }

        public WallUnitTool(Manager _manager)
        {
            manager = _manager;
            UnitType = WallUnitTypesEnum.Door;
        }

        IWallUnit CreateUnit(WallUnitTypesEnum type)
        {
            return type switch {
                WallUnitTypesEnum.Window => manager.ObjectsCreator.CreateWindow(null, windowStyle),
                WallUnitTypesEnum.Door => manager.ObjectsCreator.CreateDoor(false, null, doorStyle),
                _ => null
            };
        }

        /// <summary>
        /// The placed unit stays in its wall's children; the tool continues with a fresh,
        /// unattached unit of the same type.
        /// </summary>
        public void LeftDown(InputArgs args)
        {
            unit.Pasted = true;
            unit = CreateUnit(UnitType);
        }

        public void LeftUp(InputArgs args)
        {
        }

        /// <summary>
        /// The current unit is removed from its wall before switching, because the switch replaces
        /// the pending unit.
        /// </summary>
        public void MiddleDown(InputArgs args)
        {
            if (wall != null)
            {
                wall.Children.Remove(unit);
            }

            if (UnitType == WallUnitTypesEnum.Door)
            {
                UnitType = WallUnitTypesEnum.Window;
            }
            else
            {
                UnitType = WallUnitTypesEnum.Door;
            }
        }

        public void MiddleUp(InputArgs args)
        {
        }

        public void Move(InputArgs args)
        {
            (WallObject tempWall, PointObject wallPoint) = manager.SnapToWall(args);
            // For doors, the side comes from the sign of the cross product of the wall direction
            // and the pointer offset. For example, a wall from (0, 0) to (10, 0) and a pointer at
            // (5, 3) give 10·3 − 0·5 = 30, so `RightSide` is true.
            if (UnitType == WallUnitTypesEnum.Door && tempWall != null)
            {
                PointObject p = new PointObject(args.X, args.Y);
                manager.Painter.PerpendicularLine(tempWall.StartPoint, tempWall.EndPoint, p, false);
                (unit as DoorObject).RightSide = Math.Sign((tempWall.EndPoint.X - tempWall.StartPoint.X) * (p.Y - tempWall.StartPoint.Y) -
                    (tempWall.EndPoint.Y - tempWall.StartPoint.Y) * (p.X - tempWall.StartPoint.X)) >= 0;
            }
            if (tempWall != null)
            {
                // On entering a different wall the unit leaves the previous wall. It joins the new
                // wall's children and is selected only when the snap point is usable, meaning not
                // null and not NaN in both coordinates.
                if (unit.Parent != tempWall)
                {
                    if (wall != null)
                    {
                        wall.Children.Remove(unit);
                    }
                    unit.Parent = tempWall;
                    if (wallPoint != null && !(double.IsNaN(wallPoint.X) && double.IsNaN(wallPoint.Y)))
                    {
                        tempWall.Children.Add(unit);
                        manager.CurrentPage.SelectedObject = unit as IObject;
                    }
                    wall = tempWall;
                }
                if (wallPoint != null && !(double.IsNaN(wallPoint.X) && double.IsNaN(wallPoint.Y)))
                {
                    // The position is the distance from the wall's end point to the snap point
                    // divided by the wall length, so 0 is at the end and 1 at the start. For
                    // example, a 10-unit wall with the snap point 4 from the end gives 0.4.
                    unit.PositionOnWall = Math.Sqrt(Math.Pow(tempWall.EndPoint.X - wallPoint.X, 2) + Math.Pow(tempWall.EndPoint.Y - wallPoint.Y, 2)) / tempWall.Length;
                }
            }
            else
            {
                // Away from any wall, the unit is detached from whatever wall it last joined.
                if (unit.Parent != null)
                {
                    unit.Parent.Children.Remove(unit);
                    unit.Parent = null;
                }
            }
            manager.Invalidate?.Invoke();
        }

        /// <summary>
        /// Detaches the pending unit without replacing it, so the same unit is used when the tool
        /// moves again.
        /// </summary>
        public void Reset()
        {
            if (wall != null)
            {
                wall.Children.Remove(unit);
                wall = null;
            }
            unit.Parent = null;

            manager.Invalidate?.Invoke();
        }

        public void RightDown(InputArgs args)
        {
            // Right click only affects doors, toggling `Right`; for windows it does nothing.
            if (UnitType == WallUnitTypesEnum.Door)
            {
                (unit as DoorObject).Right = !((unit as DoorObject).Right);
            }
        }

        public void RightUp(InputArgs args)
        {
        }

        public void OnSelectTool()
        {
        }
    }
}
