/*
 * Draws an axis-free rectangle with two left clicks on layer 1 of the current page. The first
 * click creates and selects a rectangle at the snapped point, Move drags its BottomRight to the
 * pointer, and the second click fixes that corner and ends the build. A right click during the
 * build removes the unfinished rectangle.
 */
using Avalonia.Input;
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;
using SchemeManager.Models.Args;
using SchemeManager.Models.StyleModels;
using System.Collections.Generic;

namespace SchemeManager.Models.Tools
{
    public class RectangleTool : ModelBase, ITool
    {
        /// <summary>
        /// True only between the first and second left click; Move edits the rectangle only while
        /// it is set.
        /// </summary>
        bool beginBuild = false;
        Manager manager;
        public string Title => "Прямоугольник";
        RectangleObject? rectangle;

        public RectangleTool(Manager _manager)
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
                StyleBase rectStyle = new StyleBase()
                {
                    Fill = ArgbColorModel.FromUInt32(4293982463),
                    Stroke = ArgbColorModel.FromUInt32(4278190080),
                    Thickness = 1,
                };
                rectangle = manager.ObjectsCreator.CreateRectangle(nx, ny, rectStyle, false);
                manager.CurrentPage.ObjectsLayers[1].Objects.Add(rectangle);
                manager.CurrentPage.SelectedObject = rectangle;
                beginBuild = true;
                manager.Invalidate?.Invoke();
                return;
            }

            if (rectangle != null)
            {
                // Fixes the corner at the click point; the rectangle stays on layer 1 and the next
                // click starts a new one.
                rectangle.BottomRight = new PointObject(nx, ny);
                beginBuild = false;
                manager.Invalidate?.Invoke();
            }
        }

        public void RightDown(InputArgs args)
        {
            if (beginBuild && rectangle != null)
            {
                // Removed here rather than in Reset, so Reset called while building leaves the
                // partial rectangle on the page.
                manager.CurrentPage.ObjectsLayers[1].Objects.Remove(rectangle);
                Reset();
            }
        }

        public void MiddleDown(InputArgs args)
        {

        }

        public void LeftUp(InputArgs args)
        {

        }

        public void RightUp(InputArgs args)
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

            if (beginBuild && rectangle != null)
            {
                rectangle.BottomRight = new PointObject(nx, ny);
                manager.Invalidate?.Invoke();
            }
        }

        public void Reset()
        {
            // Only the flag is cleared; the rectangle field keeps its last value, but Move ignores
            // it from now on.
            beginBuild = false;
            manager.Invalidate?.Invoke();
        }

        public void Deselect()
        {
        }

        public void OnSelectTool() { }
    }
}
