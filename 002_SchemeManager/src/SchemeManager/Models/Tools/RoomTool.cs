/*
 * Draws a room outline on layer 1 of the current page as a chain of walls. The first left click
 * creates the room and two walls at the snapped point: lastWall, whose end follows the pointer,
 * and closingWall, whose start follows it. Each later click adds a new wall at that point and
 * moves closingWall's start there. A right click, through Reset, drops the live wall, moves
 * closingWall's start to the last clicked point, and removes the room when one wall or none is
 * left.
 */
using Avalonia.Input;
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;
using SchemeManager.Models.Args;
using SchemeManager.Models.StyleModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SchemeManager.Models.Tools
{
    public class RoomTool : ModelBase, ITool
    {
        bool beginBuild = false;
        Manager manager;
        public string Title => "Комната";
        public RoomObject room;
        /// <summary>
        /// The wall being dragged; each click replaces it with a newly added wall.
        /// </summary>
        WallObject? lastWall;
        /// <summary>
        /// Created once per room on the first click; only its StartPoint is moved after that.
        /// </summary>
        WallObject? closingWall;


        public RoomTool(Manager _manager)
        {
            manager = _manager;
        }

        public void LeftDown(InputArgs args)
        {
            var snap = manager.Snap(args);
            double nx = snap.nx;
            double ny = snap.ny;

            if (!beginBuild)
            {
                StyleBase roomStyle = new StyleBase()
                {
                    Fill = ArgbColorModel.FromUInt32(4289309097),
                    Stroke = ArgbColorModel.FromUInt32(4278190080),
                    Thickness = 0.75,
                };
                room = manager.ObjectsCreator.CreateRoom(nx, ny, roomStyle, 8);
                manager.CurrentPage.ObjectsLayers[1].Objects.Add(room);
                lastWall = room.AddWall(nx, ny);
                closingWall = room.AddWall(nx, ny);
                beginBuild = true;
            }

            else
            {
                if (room != null)
                {
                    lastWall = room.AddWall(nx, ny);
                    // Moved to the click point at once so the outline stays closed even before the
                    // next Move.
                    closingWall.StartPoint = new PointObject(nx, ny);
                }
            }

            manager.Invalidate?.Invoke();

        }

        public void LeftUp(InputArgs args)
        {

        }

        public void MiddleDown(InputArgs args)
        {

        }

        public void MiddleUp(InputArgs args)
        {

        }

        public void Move(InputArgs args)
        {
            var snap = manager.Snap(args);
            double nx = snap.nx;
            double ny = snap.ny;
            if (beginBuild)
            {
                if (lastWall != null)
                {
                    lastWall.EndPoint = new PointObject(nx, ny);
                }

                if (closingWall != null)
                {
                    closingWall.StartPoint = new PointObject(nx, ny);
                }

                manager.Invalidate?.Invoke();
            }
        }

        public void Reset()
        {
            if (beginBuild)
            {
                if (lastWall != null)
                {
                    // The live wall starts at the last clicked point, so the closing wall is
                    // attached there before the live wall is removed.
                    closingWall.StartPoint = lastWall.StartPoint;
                    room.Walls.Remove(lastWall);
                }

                // A single click followed by a right click leaves only closingWall, since one wall
                // or none is not a room, so the room is removed.
                if (room.Walls.Count <= 1)
                {
                    manager.CurrentPage.ObjectsLayers[1].Objects.Remove(room);
                }

                manager.Invalidate?.Invoke();
                beginBuild = false;
            }
        }

        public void RightDown(InputArgs args)
        {
            if (beginBuild)
            {
                Reset();
            }
        }

        public void RightUp(InputArgs args)
        {

        }

        public void OnSelectTool() { }
    }
}
