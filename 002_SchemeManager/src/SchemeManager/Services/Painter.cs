/*
 * Renders scheme page objects onto an Avalonia DrawingContext and provides the plane geometry used
 * to shape walls and to snap points onto them. DrawLayer hands this painter to each object's Draw.
 * The typed Draw overloads each render one kind of object, and the composite ones (tips, windows,
 * doors, walls) lay out or build sub-objects and draw them, with built outlines becoming path
 * geometry through PathToStreamGeometry. Zoom, CellSize and Manager are shared state that must be
 * set first: widths and marker sizes divide by Zoom, grids step and snap by CellSize, and
 * selection, substrate and wall lookups read Manager.CurrentPage, taking walls, rooms and
 * buildings from its layer at index 1. The drawing context travels as object and is cast to
 * DrawingContext where it is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;
using Avalonia;
using Avalonia.Media;
using SchemeManager.Models;
using SchemeManager.Models.StyleModels;
using LineSegment = SchemeManager.Controls.Objects.LineSegment;
using ArcSegment = SchemeManager.Controls.Objects.ArcSegment;

namespace SchemeManager.Services
{
    public class Painter
    {
        /// <summary>
        /// Converts a length to the float that pens and grid points take. As set in the constructor
        /// it only narrows the double to float, so values keep their size and only lose precision
        /// beyond what float holds.
        /// </summary>
        private readonly Func<double, float> _scaleToPage;
        /// <summary>
        /// Remembers, per TextObject, the Zoom, FontSize and FormattedText instance seen when that
        /// text's typeface was last rebuilt. The weak table does not keep a text object alive, so
        /// entries vanish with their objects and need no removal.
        /// </summary>
        private readonly ConditionalWeakTable<TextObject, Tuple<double, double, FormattedText>> _typefaceState = new ConditionalWeakTable<TextObject, Tuple<double, double, FormattedText>>();

        public Painter()
        {
            // Identity scale: no page scaling is applied beyond the cast.
            _scaleToPage = value => (float)value;
        }

        /// <summary>
        /// Draws every object of the layer in collection order with a zero offset, so later objects
        /// paint over earlier ones; each object gets this painter and so has its overloads and
        /// settings at hand.
        /// </summary>
        internal void DrawLayer(object dc, ObjectsLayer objectsLayer)
        {
            foreach (IObject obj in objectsLayer.Objects)
            {
                obj.Draw(dc, this, 0, 0);
            }
        }

        public void DrawField()
        {

        }
        /// <summary>
        /// Divisor for pen widths, marker sizes and tip offsets; for example a 1-unit stroke at
        /// Zoom 4 becomes 0.25 units. A Zoom of zero yields infinite widths.
        /// </summary>
        public double Zoom { get; set; }
        /// <summary>
        /// Grid spacing in page units, used both for drawing grid lines and for snapping in
        /// PerpendicularLine. The grid loops in Draw(RectangleObject) advance by this value, so it
        /// must be positive for them to end.
        /// </summary>
        public double CellSize { get; set; }
        /// <summary>
        /// Source of the current page (selection, substrate, object layers) and of ObjectsCreator
        /// and SnapAxis; must be set before any drawing or lookup.
        /// </summary>
        public Manager Manager { get; set; }


        /// <summary>
        /// Pushes a new matrix to the drawing context
        /// </summary>
        public object PushMatrix(object dc, Matrix matrix)
        {
            // Returns Avalonia's pushed state as object; callers keep it and hand it to PopMatrix,
            // and pushes must be popped in reverse order to restore each earlier transform.
            return ((DrawingContext)dc).PushTransform(matrix);
        }

        /// <summary>
        /// Disposing the pushed state removes the transform added by the matching PushMatrix;
        /// passing anything other than that return value fails the cast.
        /// </summary>
        public void PopMatrix(object dc, object state)
        {
            ((DrawingContext.PushedState)state).Dispose();
        }

        /// <summary>
        /// Fills and strokes the rectangle shifted by dx, dy. For grid rectangles it then draws the
        /// page substrate and, when DrawGrid is set, vertical and horizontal lines CellSize apart
        /// using the same pen.
        /// </summary>
        public void Draw(object dc, RectangleObject rectangle, double dx, double dy)
        {
            DrawingContext _dc = (DrawingContext)dc;

            StyleBase style = rectangle.Style;
            // Without a style nothing is drawn, including the substrate and grid of a grid
            // rectangle.
            if (style == null)
                return;

            PointObject topLeft = new PointObject(
                rectangle.TopLeft.X + dx,
                rectangle.TopLeft.Y + dy);

            PointObject bottomRight = new PointObject(
                rectangle.BottomRight.X + dx,
                rectangle.BottomRight.Y + dy);
            Rect rect = new Rect(topLeft.ToStruct(), bottomRight.ToStruct());


            IBrush fillBrush = style.Fill.ToBrush();
            // Stroke width is Thickness / Zoom via ToPen, e.g. Thickness 2 at Zoom 4 gives 0.5.
            Pen pen = ToPen(style, _scaleToPage);


            // Filling first keeps the outline from being covered by the fill.
            _dc.FillRectangle(fillBrush, rect);
            _dc.DrawRectangle(pen, rect);

            // Plain rectangles stop here; only grid rectangles get the substrate and grid lines.
            if (!rectangle.IsGrid)
                return;

            // The substrate is drawn after the frame and before the grid lines, so the lines lie
            // on top of it; it gets the same offset as the rectangle.
            if(Manager.CurrentPage.Substrate != null)
            {
                Manager.CurrentPage.Substrate.Draw(dc, this, dx, dy);
            }
            if (rectangle.DrawGrid)
            {
                double left = rect.X;
                double top = rect.Y;
                // The first line sits OffsetX / OffsetY from the rectangle's edge, and lines
                // continue while still left of right / above bottom. Example: left 0, width 100,
                // OffsetX 5, CellSize 20 gives vertical lines at x = 5, 25, 45, 65, 85.
                double x0 = left + rectangle.OffsetX;
                double y0 = top + rectangle.OffsetY;
                double right = left + rect.Width;
                double bottom = top + rect.Height;


                for (double x = x0; x < right; x += CellSize)
                {
                    // Each grid line spans the full height (or, in the second loop, the full
                    // width) of the rectangle and uses the frame's pen.
                    PointObject x_p0 = new PointObject(_scaleToPage(x), _scaleToPage(top));
                    PointObject x_p1 = new PointObject(_scaleToPage(x), _scaleToPage(bottom));
                    DrawLine(_dc, pen, true, ref x_p0, ref x_p1);
                }
                for (double y = y0; y < bottom; y += CellSize)
                {
                    PointObject y_p0 = new PointObject(_scaleToPage(left), _scaleToPage(y));
                    PointObject y_p1 = new PointObject(_scaleToPage(right), _scaleToPage(y));
                    DrawLine(_dc, pen, true, ref y_p0, ref y_p1);
                }
            }
        }

        /// <summary>
        /// Lays out the tip next to its anchor: the frame starts 20 / Zoom right of the position,
        /// the text is inset by a padding of 5 / Zoom, and the frame is sized to the measured text
        /// plus padding on both sides. The frame's and text's corner points are overwritten on
        /// every call. Example at Zoom 2, position (100, 40), zero offset: frame top-left (110,
        /// 40), text top-left (112.5, 42.5).
        /// </summary>
        public void Draw(object dc, TipObject tip, double dx, double dy)
        {
            PointObject position = new PointObject(tip.Position.X + dx + 20 / Zoom, tip.Position.Y + dy);
            double padding = 5 / Zoom;

            // The typeface is rebuilt for the current Zoom before the text is measured, so the
            // frame width and height below match the text that is drawn.
            tip.Text.CreateTypeface(Zoom);

            tip.Frame.TopLeft.X = position.X;
            tip.Frame.TopLeft.Y = position.Y;
            tip.Text.TopLeft.X = position.X + padding;
            tip.Text.TopLeft.Y = position.Y + padding;
            tip.Frame.BottomRight.X = position.X + tip.Text.GetFormattedText().Width + padding * 2;
            tip.Frame.BottomRight.Y = position.Y + tip.Text.GetFormattedText().Height + padding * 2;

            // Frame first so the text is painted over its fill.
            tip.Frame.Draw(dc, this, dx, dy);
            tip.Text.Draw(dc, this, dx, dy);
        }

        /// <summary>
        /// Draws the device image in a fixed 20-unit square centred on its position, then, if the
        /// device is selected alone or as part of a multi-selection, a thin frame whose half-side
        /// is 12 × Size; e.g. Size 2 gives a 48-unit square.
        /// </summary>
        public void Draw(object dc, DeviceObject device, double dx, double dy)
        {
            DrawingContext _dc = (DrawingContext)dc;

            PointObject position = new PointObject(device.Position.X + dx, device.Position.Y + dy);

            if (device.Image != null)
            {
                var rect = new Rect(
                    new Point(position.X - 10, position.Y - 10),
                    new Point(position.X + 10, position.Y + 10));

                _dc.DrawImage(
                    device.Image,
                    new Rect(0, 0, device.Image.PixelSize.Width, device.Image.PixelSize.Height),
                    rect);
            }


            var selectedObject = Manager.CurrentPage.SelectedObject;

            if ((selectedObject == device) || (Manager.CurrentPage.SelectedObjects != null && Manager.CurrentPage.SelectedObjects.Contains(device)))
            {
                var selectedDeviceImageRect = new Rect(
                    new Point(position.X - 12 * device.Size, position.Y - 12 * device.Size),
                    new Point(position.X + 12 * device.Size, position.Y + 12 * device.Size));

                // The frame stroke is 0.5 / Zoom wide.
                _dc.DrawRectangle(new Pen(new SolidColorBrush(Colors.Black), 0.5 / Zoom), selectedDeviceImageRect);
            }
        }

        /// <summary>
        /// Draws a window as a rectangle set into its parent wall: 50 units long along the wall,
        /// centred on the window position, and as thick as the wall. The outline is built as a path
        /// object, stored in window.Path and drawn, in the selected style when the window is the
        /// page's SelectedObject. A window without position, not drawable or without parent wall
        /// draws nothing.
        /// </summary>
        public void Draw(object dc, WindowObject window, double dx, double dy)
        {
            if (window.Position == null || !window.CanDraw)
                return;

            PointObject windowPosition = new PointObject(window.Position.X + dx, window.Position.Y + dy);

            if (window.Parent == null)
                return;

            var wall = window.Parent;
            double angle = LineAngle(wall.StartPoint, wall.EndPoint);

            // Unit vector from the window position toward the wall's start point, giving the wall
            // direction at the window. If the position coincides with the start point the length
            // is zero and both components become NaN.
            Vector lineVector = new Vector(wall.StartPoint.X - windowPosition.X, wall.StartPoint.Y - windowPosition.Y);
            lineVector = new Vector(lineVector.X / lineVector.Length, lineVector.Y / lineVector.Length);

            // width / 2 is integer division giving 25, so each end lies 25 units from the position
            // along the wall.
            int width = 50;
            PointObject left = new PointObject(
            (lineVector.X * (width / 2)) + windowPosition.X,
            (lineVector.Y * (width / 2)) + windowPosition.Y);

            PointObject right = new PointObject(
                (-lineVector.X * (width / 2)) + windowPosition.X,
                (-lineVector.Y * (width / 2)) + windowPosition.Y);

            // Each corner is an end point pushed half the wall width to one side along (sin, cos)
            // of LineAngle, which is perpendicular to the wall. Example: horizontal wall (angle
            // 0), width 10, ends at (75, 0) and (125, 0) give corners (75, 5), (75, −5), (125,
            // −5), (125, 5).
            var lrt = new PointObject(
                left.X + Math.Sin(angle) * (wall.Width / 2),
                left.Y + Math.Cos(angle) * (wall.Width / 2));
            var lrb = new PointObject(
                left.X - Math.Sin(angle) * (wall.Width / 2),
                left.Y - Math.Cos(angle) * (wall.Width / 2));
            var rrb = new PointObject(
                right.X - Math.Sin(angle) * (wall.Width / 2),
                right.Y - Math.Cos(angle) * (wall.Width / 2));
            var rrt = new PointObject(
                right.X + Math.Sin(angle) * (wall.Width / 2),
                right.Y + Math.Cos(angle) * (wall.Width / 2));
            var geometry = Manager.ObjectsCreator.CreatePathGeometry(new System.Collections.ObjectModel.ObservableCollection<IPathFigure>(), FillRule.EvenOdd);
            var context = Manager.ObjectsCreator.CreateGeometryContext(geometry);
            // The path is created with the normal style; its Style is then chosen by selection
            // state.
            var objPath = Manager.ObjectsCreator.CreatePathObject(window.Style, geometry, true, true);

            var selectedObject = Manager.CurrentPage.SelectedObject;

            objPath.Style = (selectedObject == window) ? window.StyleIfSelected : window.Style;
            // The four corners are visited in order around the rectangle, so the figure outlines
            // it without crossing.
            context.BeginFigure(lrt, true, true);
            context.LineTo(lrb, true);
            context.LineTo(rrb, true);
            context.LineTo(rrt, true);

            window.Path = objPath;
            window.Path.Draw(dc, this, dx, dy);
        }

        /// <summary>
        /// Draws a door as the same 50-unit rectangle cut into the parent wall plus a second
        /// figure: a line standing 50 units off the wall's centre line at one end of the opening,
        /// and an arc of radius 50 to the other end. Right swaps the two ends of the opening and
        /// RightSide moves the second figure to the wall's other face. The path is stored in
        /// door.Path and drawn.
        /// </summary>
        public void Draw(object dc, DoorObject door, double dx, double dy)
        {
            if (door.Position == null || !door.CanDraw)
                return;

            PointObject doorPosition = new PointObject(door.Position.X + dx, door.Position.Y + dy);

            if (door.Parent == null)
                return;

            var wall = door.Parent;
            double angle = LineAngle(wall.StartPoint, wall.EndPoint);

            Vector lineVector = new Vector(wall.StartPoint.X - doorPosition.X, wall.StartPoint.Y - doorPosition.Y);
            lineVector = new Vector(lineVector.X / lineVector.Length, lineVector.Y / lineVector.Length);

            int width = 50;
            // Right decides which end of the opening, relative to the direction toward the wall's
            // start point, becomes left; the standing line below is always drawn from left.
            PointObject left = door.Right
                ? new PointObject(
                (lineVector.X * (width / 2)) + doorPosition.X,
                (lineVector.Y * (width / 2)) + doorPosition.Y)
                : new PointObject(
                (-lineVector.X * (width / 2)) + doorPosition.X,
                (-lineVector.Y * (width / 2)) + doorPosition.Y);

            PointObject right = door.Right
                ? new PointObject(
                (-lineVector.X * (width / 2)) + doorPosition.X,
                (-lineVector.Y * (width / 2)) + doorPosition.Y)
                : new PointObject(
                (lineVector.X * (width / 2)) + doorPosition.X,
                (lineVector.Y * (width / 2)) + doorPosition.Y);

            var lrt = new PointObject(
                left.X + Math.Sin(angle) * (wall.Width / 2),
                left.Y + Math.Cos(angle) * (wall.Width / 2));
            var lrb = new PointObject(
                left.X - Math.Sin(angle) * (wall.Width / 2),
                left.Y - Math.Cos(angle) * (wall.Width / 2));
            var rrb = new PointObject(
                right.X - Math.Sin(angle) * (wall.Width / 2),
                right.Y - Math.Cos(angle) * (wall.Width / 2));
            var rrt = new PointObject(
                right.X + Math.Sin(angle) * (wall.Width / 2),
                right.Y + Math.Cos(angle) * (wall.Width / 2));

            // NonZero here, unlike the EvenOdd used for windows and walls; this geometry holds two
            // figures.
            var geometry = Manager.ObjectsCreator.CreatePathGeometry(new System.Collections.ObjectModel.ObservableCollection<IPathFigure>(), FillRule.NonZero);
            var context = Manager.ObjectsCreator.CreateGeometryContext(geometry);
            var objPath = Manager.ObjectsCreator.CreatePathObject(door.Style, geometry, true, true);

            var selectedObject = Manager.CurrentPage.SelectedObject;

            objPath.Style = (selectedObject == door) ? door.StyleIfSelected : door.Style;
            context.BeginFigure(lrt, true, true);
            context.LineTo(lrb, true);
            context.LineTo(rrb, true);
            context.LineTo(rrt, true);

            PointObject bigVBot;
            PointObject bigVTop;
            PointObject cb_b;
            // For a non-vertical wall the perpendicular offsets are multiplied by the sign of its
            // X extent, so reversing the order of the wall's end points moves the figure to the
            // other face. A vertical wall (X extent exactly 0) skips the sign, with each RightSide
            // value using the offset direction the other one uses when the sign is 1.
            if (wall.EndPoint.X - wall.StartPoint.X != 0)
            {
                var sign = Math.Sign(wall.EndPoint.X - wall.StartPoint.X);
                if (!door.RightSide)
                {
                    bigVBot = new PointObject(
                    left.X - Math.Sin(angle) * (wall.Width / 2) * sign,
                    left.Y - Math.Cos(angle) * (wall.Width / 2) * sign);
                    // bigVBot is the left end on the wall face, bigVTop the point 50 units from
                    // the centre line beyond it, and cb_b the right end on the same face, where
                    // the arc ends.
                    bigVTop = new PointObject(
                    left.X - Math.Sin(angle) * 50 * sign,
                    left.Y - Math.Cos(angle) * 50 * sign);
                    cb_b = new PointObject(
                    right.X - Math.Sin(angle) * (wall.Width / 2) * sign,
                    right.Y - Math.Cos(angle) * (wall.Width / 2) * sign);
                }
                else
                {
                    bigVBot = new PointObject(
                    left.X + Math.Sin(angle) * (wall.Width / 2) * sign,
                    left.Y + Math.Cos(angle) * (wall.Width / 2) * sign);
                    bigVTop = new PointObject(
                    left.X + Math.Sin(angle) * 50 * sign,
                    left.Y + Math.Cos(angle) * 50 * sign);
                    cb_b = new PointObject(
                    right.X + Math.Sin(angle) * (wall.Width / 2) * sign,
                    right.Y + Math.Cos(angle) * (wall.Width / 2) * sign);
                }
            }
            else
            {
                if (!door.RightSide)
                {
                    bigVBot = new PointObject(
                        left.X + Math.Sin(angle) * (wall.Width / 2),
                        left.Y + Math.Cos(angle) * (wall.Width / 2));

                    bigVTop = new PointObject(
                        left.X + Math.Sin(angle) * 50,
                        left.Y + Math.Cos(angle) * 50);

                    cb_b = new PointObject(
                    right.X + Math.Sin(angle) * (wall.Width / 2),
                    right.Y + Math.Cos(angle) * (wall.Width / 2));
                }
                else
                {
                    bigVBot = new PointObject(
                        left.X - Math.Sin(angle) * (wall.Width / 2),
                        left.Y - Math.Cos(angle) * (wall.Width / 2));

                    bigVTop = new PointObject(
                        left.X - Math.Sin(angle) * 50,
                        left.Y - Math.Cos(angle) * 50);

                    cb_b = new PointObject(
                    right.X - Math.Sin(angle) * (wall.Width / 2),
                    right.Y - Math.Cos(angle) * (wall.Width / 2));
                }
            }

            // When exactly one of RightSide and Right is set, bigVTop and cb_b trade places, so
            // the line runs to the right end's face point and the arc finishes at the former outer
            // point. The arc's sweep direction is fixed in PathToStreamGeometry, so this swap is
            // what mirrors it.
            if ((!door.RightSide && door.Right) || (door.RightSide && !door.Right))
            {
                PointObject temp = bigVTop;
                bigVTop = cb_b;
                cb_b = temp;
            }

            // Second figure of the same geometry: the standing line, then an arc of radius 50 with
            // rotation 90 to the remaining point.
            context.BeginFigure(bigVBot, true, true);
            context.LineTo(bigVTop, true);
            context.ArcTo(cb_b, 50, 50, 90, false, true);

            door.Path = objPath;
            door.Path.Draw(dc, this, dx, dy);
        }

        /// <summary>
        /// Returns the building vertex nearest to point among those within rad, or null when none
        /// is that close. Only buildings on layer index 1 are searched, and on equal distances the
        /// first vertex found is kept because the comparison is strict.
        /// </summary>
        public PointObject FindVertex(PointObject point, double rad)
        {
            PointObject result = null;
            double best = double.NaN;
            var buildings = Manager.CurrentPage.ObjectsLayers[1].Objects.Where(o => o is BuildingObject).ToList();

            foreach (BuildingObject building in buildings)
            {
                if (building.Vertices == null || building.Vertices.Count() <= 0)
                    continue;

                foreach (var v in building.Vertices)
                {
                    double len = new Vector(v.X - point.X, v.Y - point.Y).Length;
                    if (len <= rad)
                    {
                        if (double.IsNaN(best) || len < best)
                        {
                            result = v;
                            best = len;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the wall nearest to point by projecting point onto every candidate wall's line and
        /// comparing distances. Candidates are the loose walls on layer index 1 plus the walls of
        /// every room and building there. A wall is skipped when its projection is within 50 units
        /// of the first point of a pasted unit on it, closer than limit to either end, or outside
        /// the segment. Returns the wall and projected (optionally grid-snapped) point, or (null,
        /// null) if nothing qualifies or the best distance exceeds rad.
        /// </summary>
        public (WallObject, PointObject) FindWall(PointObject point, double rad, double limit = 25, bool grid = false)
        {
            WallObject wall = null;
            PointObject wallpoint = null;
            double best = double.NaN;
            var walls = Manager.CurrentPage
                .ObjectsLayers[1]
                .Objects
                .Where(o => o is WallObject)
                .ToList();
            var rooms = Manager.CurrentPage
                .ObjectsLayers[1]
                .Objects
                .Where(o => o is RoomObject)
                .ToList();
            var buildings = Manager.CurrentPage
                .ObjectsLayers[1]
                .Objects
                .Where(o => o is BuildingObject)
                .ToList();

            foreach (RoomObject room in rooms)
            {
                // Room and building walls join the same list; a wall present both loose and inside
                // a room is checked twice, and the strict comparison below keeps the first hit.
                walls.AddRange(room.Walls);
            }
            foreach (BuildingObject building in buildings)
            {
                walls.AddRange(building.Walls);
            }

            foreach (WallObject checkWall in walls)
            {

                PointObject p = PerpendicularLine(checkWall.StartPoint, checkWall.EndPoint, point, grid);
                bool isInWindow = false;
                foreach (IWallUnit unit in checkWall.Children)
                {
                    if(unit.Pasted)
                    {
                        // Only the unit's first point is compared; a projection within 50 units of
                        // it marks this wall as occupied at that spot.
                        List<PointObject> vertices = ((IObject)unit).GetPoints().ToList();
                        if (vertices.Count() == 0)
                            continue;

                        var diffInStartPointAndEndPoint = new PointObject(p.X - vertices[0].X, p.Y - vertices[0].Y);
                        if (Math.Sqrt(Math.Pow(diffInStartPointAndEndPoint.X, 2) + Math.Pow(diffInStartPointAndEndPoint.Y, 2)) < 50)
                        {
                            isInWindow = true;
                        }
                    }


                }
                if (!isInWindow)
                {
                    Vector vecST = new Vector(p.X - checkWall.StartPoint.X, p.Y - checkWall.StartPoint.Y);
                    Vector vecET = new Vector(p.X - checkWall.EndPoint.X, p.Y - checkWall.EndPoint.Y);
                    PointObject pointST = new PointObject(checkWall.EndPoint.X - checkWall.StartPoint.X, checkWall.EndPoint.Y - checkWall.StartPoint.Y);
                    var pointET = new PointObject(checkWall.StartPoint.X - checkWall.EndPoint.X, checkWall.StartPoint.Y - checkWall.EndPoint.Y);
                    // limit keeps results off the wall ends: with the default 25, a projection 20
                    // units from either end is rejected.
                    if (vecST.Length > limit && vecET.Length > limit)
                    {
                        // The projection lies between the ends when, on each axis,
                        // start-to-projection has the sign of start-to-end and end-to-projection
                        // has the sign of end-to-start; axes where the wall extent is under 0.006
                        // are not tested. Example: wall (0,0)–(100,0), projection (40,0) passes;
                        // (120,0) fails because end-to-projection is +20 while end-to-start is
                        // −100.
                        if ((Math.Abs(pointST.X) < 0.006 || Math.Sign(pointST.X) == Math.Sign(vecST.X)) && ((Math.Abs(pointST.Y) < 0.006 || Math.Sign(pointST.Y) == Math.Sign(vecST.Y)))
                            && (Math.Abs(pointET.X) < 0.006 || Math.Sign(pointET.X) == Math.Sign(vecET.X)) && (Math.Abs(pointET.Y) < 0.006 || Math.Sign(pointET.Y) == Math.Sign(vecET.Y)))
                        {
                            // Distance from the query point to its projection, i.e. to the wall's
                            // line.
                            double len = Math.Sqrt(Math.Pow((p.X - point.X), 2) + Math.Pow((p.Y - point.Y), 2));

                            if (len < best || double.IsNaN(best))
                            {
                                best = len;
                                wallpoint = p;
                                wall = checkWall;
                            }
                        }
                    }
                }
            }

            // With no accepted wall best is still NaN; NaN > rad is false, and the return then
            // carries the still-null wall and point.
            if (best > rad)
                return (null, null);

            return (wall, wallpoint);
        }

        /// <summary>
        /// Returns the foot of the perpendicular from o onto the infinite line through a and b,
        /// written as A·x + B·y + C = 0 with coefficients rounded to 4 decimals. Example: a (0,0),
        /// b (10,0), o (3,7) give A 0, B 10, C 0 and the result (3,0). With grid set, the result is
        /// moved along the line so one coordinate falls on a multiple of CellSize.
        /// </summary>
        public PointObject PerpendicularLine(PointObject a, PointObject b, PointObject o, bool grid = false)
        {
            double A = Math.Round(a.Y - b.Y, 4);
            double B = Math.Round(b.X - a.X, 4);
            double C = Math.Round(a.X * b.Y - b.X * a.Y, 4);
            double x;
            double y;

            if (B != 0)
            {
                // Denominator (A² + B²) / B of the elimination used to solve for y below.
                double d = (Math.Pow(B, 2) + Math.Pow(A, 2)) / B;

                if (d != 0)
                {
                    // Slanted line with grid snapping: o's X and Y are each rounded to the nearest
                    // grid line, the axis on which o is closer to a grid line is snapped, and the
                    // other coordinate is solved from the line equation. Example with CellSize 50
                    // and o (112, 138): x distance 12, grid_x 100; y remainder 38, grid_y 150,
                    // folded distance 12; 12 <= 12, so x = 100 and y comes from the line.
                    if (grid && A != 0 && B != 0)
                    {
                        double x_delta = o.X % CellSize;
                        double grid_x = x_delta >= CellSize / 2 ? (o.X + CellSize - x_delta) : (o.X - x_delta);
                        // Folds the remainder into a distance to the nearest grid line; the
                        // threshold is the constant 25, not CellSize / 2.
                        if (x_delta > 25)
                        {
                            x_delta = CellSize - x_delta;
                        }

                        double y_delta = o.Y % CellSize;
                        double grid_y = y_delta >= CellSize / 2 ? (o.Y + CellSize - y_delta) : (o.Y - y_delta);
                        if (y_delta > 25)
                        {
                            y_delta = CellSize - y_delta;
                        }


                        if (x_delta <= y_delta)
                        {
                            x = grid_x;
                            y = (-A * x - C) / B;
                        }
                        else
                        {
                            y = grid_y;
                            x = (-B * y - C) / A;
                        }
                    }
                    else
                    {

                        // Standard projection y = (A²·o.Y − A·B·o.X − B·C) / (A² + B²), here with
                        // numerator and denominator divided by B, then x from the perpendicular
                        // through o.
                        y = ((Math.Pow(A, 2) * o.Y / B) - ((A * B * o.X) / B) - C) / d;
                        x = (A * (y - o.Y) + B * o.X) / B;

                        // Only horizontal lines (A 0) snap here: X is aligned to the grid while Y
                        // already lies on the line.
                        if (A == 0 && grid)
                        {
                            x = Manager.SnapAxis(x, CellSize);
                        }
                    }
                }
                else
                    return a;
            }
            else
            {
                // Vertical line (B 0): x is fixed by the line and y is o's own. Example: a (5,0),
                // b (5,10) give A −10, C 50, so x = 5. When a equals b, A and C are both 0 and x
                // becomes NaN.
                x = -C / A;
                y = o.Y;

                if (grid)
                {
                    y = Manager.SnapAxis(y, CellSize);
                }
            }

            return new PointObject(x, y);
        }

        /// <summary>
        /// Yields six outline points of a wall band in fixed order: start on one side, start, start
        /// on the other side, end on that other side, end, end on the first side. Draw(WallObject)
        /// relies on these indices: 5–0 is one face, 2–3 the other. Example: (0,0) to (100,0),
        /// width 10, angle 0 gives (0,5), (0,0), (0,−5), (100,−5), (100,0), (100,5).
        /// </summary>
        public IEnumerable<PointObject> CalculateWallCorners(PointObject startPoint, PointObject endPoint, double wallWidth)
        {
            double angle = VectorAngle(new Vector(endPoint.X - startPoint.X, endPoint.Y - startPoint.Y));

            yield return new PointObject(
                startPoint.X + Math.Sin(angle) * (wallWidth / 2),
                startPoint.Y + Math.Cos(angle) * (wallWidth / 2));
            yield return new PointObject(
                startPoint.X,
                startPoint.Y);
            yield return new PointObject(
                startPoint.X - Math.Sin(angle) * (wallWidth / 2),
                startPoint.Y - Math.Cos(angle) * (wallWidth / 2));

            yield return new PointObject(
                endPoint.X - Math.Sin(angle) * (wallWidth / 2),
                endPoint.Y - Math.Cos(angle) * (wallWidth / 2));
            yield return new PointObject(
                endPoint.X,
                endPoint.Y);
            yield return new PointObject(
                endPoint.X + Math.Sin(angle) * (wallWidth / 2),
                endPoint.Y + Math.Cos(angle) * (wallWidth / 2));
        }

        /// <summary>
        /// Returns the line's tilt as the arcsine of its signed vertical extent over its length, in
        /// [−π/2, π/2]. The sign choice gives the same result for either end order unless the line
        /// is vertical: (0,0)→(10,10) and (10,10)→(0,0) both give −π/4, while a vertical line gives
        /// +π/2 or −π/2 by direction. A zero-length line yields NaN.
        /// </summary>
        public double LineAngle(PointObject lineBegin, PointObject lineEnd)
        {
            var lineLength = Math.Sqrt(Math.Pow(lineEnd.X - lineBegin.X, 2) + Math.Pow(lineEnd.Y - lineBegin.Y, 2));

            return Math.Asin((lineEnd.X > lineBegin.X ? lineBegin.Y - lineEnd.Y : lineEnd.Y - lineBegin.Y) / lineLength);
        }

        /// <summary>
        /// calculates angle between vector and X axis in RADIANS
        /// </summary>
        /// <param name="vector">vector</param>
        /// <returns>angle between vector and X axis in RADIANS</returns>
        public double VectorAngle(Vector vector)
        {
            // Result lies in [0, 2π): vectors with positive Y map into (π, 2π) by measuring the
            // opposite vector and adding π, others use the plain arccosine in [0, π]. Example:
            // (100, 0) gives 0, (0, −100) gives π/2, (0, 100) gives 3π/2. A zero vector yields
            // NaN.
            if (vector.Y > 0)
            {
                // bottom half
                var acos = Math.Acos(-vector.X / Math.Sqrt(Math.Pow(vector.X, 2) + Math.Pow(vector.Y, 2)));
                return Math.PI + acos;
            }

            // top half
            return Math.Acos(vector.X / Math.Sqrt(Math.Pow(vector.X, 2) + Math.Pow(vector.Y, 2)));
        }

        /// <summary>
        /// Returns an angle in [0, 2π) from vec1 to vec2: when the cross product is positive, π
        /// plus the angle between −vec1 and vec2, otherwise the plain angle. The cosine is rounded
        /// to 5 decimals so floating error just beyond ±1 does not make Acos return NaN. Example:
        /// vec1 (1,0) with vec2 (0,1) gives 3π/2, with (0,−1) gives π/2.
        /// </summary>
        public double AngleBtwnVectors(Vector vec1, Vector vec2)
        {
            if (Math.Sign(vec1.X * vec2.Y - vec1.Y * vec2.X) > 0)
            {
                var acos = Math.Acos(Math.Round((-vec1.X * vec2.X + -vec1.Y * vec2.Y) / (vec1.Length * vec2.Length), 5));
                return Math.PI + acos;
            }
            return Math.Acos(Math.Round((vec1.X * vec2.X + vec1.Y * vec2.Y) / (vec1.Length * vec2.Length), 5));
        }

        /// <summary>
        /// Draws the text at its stored TopLeft in black; dx and dy are not applied. For texts
        /// sized by display, the typeface is rebuilt only when the zoom, font size or formatted
        /// text instance differs from what was recorded for this text. A frame is drawn around the
        /// text when it is the page's SelectedObject.
        /// </summary>
        public void Draw(object dc, TextObject text, double dx, double dy)
        {
            DrawingContext _dc = (DrawingContext)dc;
            var foreground = new SolidColorBrush(Colors.Black);
            if (text.SizeByDisplay)
            {
                var formattedText = text.GetFormattedText();
                // A missing entry, a changed Zoom, a changed FontSize or a different FormattedText
                // instance each trigger a rebuild, after which the new state is recorded.
                if (!_typefaceState.TryGetValue(text, out var state) || state.Item1 != Zoom || state.Item2 != text.FontSize || state.Item3 != formattedText)
                {
                    text.CreateTypeface(Zoom);
                    _typefaceState.AddOrUpdate(text, Tuple.Create(Zoom, text.FontSize, formattedText));
                }

            }
            // The brush is reset to black before every draw, replacing any brush set elsewhere.
            text.GetFormattedText().SetForegroundBrush(foreground);
            _dc.DrawText(text.GetFormattedText(), text.TopLeft.ToStruct());


            // The frame uses TopLeft and BottomRight as stored and a stroke of 0.5 / Zoom.
            if (Manager.CurrentPage.SelectedObject == text)
            {
                Rect rect = new Rect(
                    new Point(text.TopLeft.X, text.TopLeft.Y),
                    new Point(text.BottomRight.X, text.BottomRight.Y));
                _dc.DrawRectangle(new Pen(new SolidColorBrush(Colors.Black), 0.5 / Zoom), rect);
            }
        }

        /// <summary>
        /// Draws a wall as a six-point band around its centre line, mitring each end against walls
        /// that share that end point. For each end, the neighbours with the smallest and largest
        /// angle from this wall are picked, and the matching corner points are moved to where this
        /// wall's faces cross those neighbours' faces. The resulting path is stored in wall.Path
        /// and drawn.
        /// </summary>
        public void Draw(object dc, WallObject wall, double dx, double dy)
        {
            StyleBase style = wall.Style;
            if (style == null)
                return;

            PointObject startPoint = new PointObject(
                wall.StartPoint.X + dx,
                wall.StartPoint.Y + dy);

            PointObject endPoint = new PointObject(
                wall.EndPoint.X + dx,
                wall.EndPoint.Y + dy);

            // A zero-length wall has no direction, so it is not drawn.
            if (PointObject.IsPointsEqual(startPoint, endPoint))
                return;

            var connectedToStart = FindConnectedWalls(startPoint, wall);
            var connectedToEnd = FindConnectedWalls(endPoint, wall);
            // pp holds the unmitred corners in CalculateWallCorners order; entries 0, 2, 3 and 5
            // may be replaced below.
            List<PointObject> pp = CalculateWallCorners(startPoint, endPoint, wall.Width).ToList();
            var geometry = Manager.ObjectsCreator.CreatePathGeometry(new System.Collections.ObjectModel.ObservableCollection<IPathFigure>(), FillRule.EvenOdd);
            var context = Manager.ObjectsCreator.CreateGeometryContext(geometry);
            // Wall direction from start to end, taken from the stored points; the offset does not
            // change a direction.
            var lineAB = new PointObject(wall.EndPoint.X - wall.StartPoint.X, wall.EndPoint.Y - wall.StartPoint.Y);
            {
                WallObject connWallE = null;
                WallObject connWallS = null;
                double minAngleS = double.NaN;
                double maxAngleS = double.NaN;
                WallObject connWallEe = null;
                double minAngleE = double.NaN;
                double maxAngleE = double.NaN;
                // connectedToStart is lazy, so Count() and the foreach each run the neighbour
                // search again.
                if (connectedToStart != null && connectedToStart.Count() > 0)
                {
                    foreach (WallObject connected in connectedToStart)
                    {

                        // The neighbour's direction is taken pointing away from the shared point,
                        // like lineAB, which also leaves the start; at the end joint below both
                        // directions point into the joint instead.
                        PointObject connectedLine =
                            PointObject.IsPointsEqual(startPoint, connected.StartPoint)
                                ? new PointObject(connected.EndPoint.X - connected.StartPoint.X, connected.EndPoint.Y - connected.StartPoint.Y)
                                : new PointObject(connected.StartPoint.X - connected.EndPoint.X, connected.StartPoint.Y - connected.EndPoint.Y);

                        double angle = AngleBtwnVectors(new Vector(lineAB.X, lineAB.Y), new Vector(connectedLine.X, connectedLine.Y));
                        // The smallest angle goes to connWallE and the largest to connWallS; with
                        // a single neighbour both are that wall and its corners are computed once.
                        if (double.IsNaN(minAngleS) || angle < minAngleS)
                        {
                            minAngleS = angle;
                            connWallE = connected;
                        }

                        if (double.IsNaN(maxAngleS) || angle > maxAngleS)
                        {
                            maxAngleS = angle;
                            connWallS = connected;
                        }
                    }
                    if (connWallE != null && connWallS != null)
                    {
                        List<PointObject> cE = CalculateWallCorners(connWallE.StartPoint, connWallE.EndPoint, connWallE.Width).ToList();
                        List<PointObject> cS = connWallS == connWallE ? cE : CalculateWallCorners(connWallS.StartPoint, connWallS.EndPoint, connWallS.Width).ToList();
                        // Which neighbour face is used depends on whether the joint is at the
                        // neighbour's start or end, since its corner indices run from its own
                        // start. pp[2] is mitred against the smallest-angle neighbour and pp[0]
                        // against the largest; the corner being moved is passed second, so a
                        // parallel fallback returns it unchanged.
                        if (startPoint.ToStruct() == connWallE.StartPoint.ToStruct())
                        {
                            pp[2] = FindIntersection(pp[3], pp[2], cE[5], cE[0], true, true);
                        }
                        if (startPoint.ToStruct() == connWallS.StartPoint.ToStruct())
                        {
                            pp[0] = FindIntersection(pp[5], pp[0], cS[3], cS[2], true, true);
                        }
                        if (startPoint.ToStruct() == connWallE.EndPoint.ToStruct())
                        {
                            pp[2] = FindIntersection(pp[3], pp[2], cE[2], cE[3], true, false);
                        }
                        if (startPoint.ToStruct() == connWallS.EndPoint.ToStruct())
                        {
                            pp[0] = FindIntersection(pp[5], pp[0], cS[0], cS[5], true, false);
                        }

                    }
                }
                // State is reset for the end joint; connWallEe now holds the largest-angle
                // neighbour.
                connWallE = null;
                minAngleE = double.NaN;
                connWallEe = null;
                maxAngleE = double.NaN;
                if (connectedToEnd != null && connectedToEnd.Count() > 0)
                {
                    foreach (WallObject connected in connectedToEnd)
                    {


                        PointObject connectedLine = PointObject.IsPointsEqual(endPoint, connected.StartPoint)
                            ? new PointObject(connected.StartPoint.X - connected.EndPoint.X, connected.StartPoint.Y - connected.EndPoint.Y)
                            : new PointObject(connected.EndPoint.X - connected.StartPoint.X, connected.EndPoint.Y - connected.StartPoint.Y);

                        double angle = AngleBtwnVectors(new Vector(lineAB.X, lineAB.Y), new Vector(connectedLine.X, connectedLine.Y));
                        if (double.IsNaN(minAngleE) || angle < minAngleE)
                        {
                            minAngleE = angle;
                            connWallE = connected;
                        }

                        if (double.IsNaN(maxAngleE) || angle > maxAngleE)
                        {
                            maxAngleE = angle;
                            connWallEe = connected;
                        }
                    }
                    if (connWallE != null && connWallEe != null)
                    {
                        List<PointObject> cE = CalculateWallCorners(connWallE.StartPoint, connWallE.EndPoint, connWallE.Width).ToList();
                        List<PointObject> cS = connWallEe == connWallE ? cE : CalculateWallCorners(connWallEe.StartPoint, connWallEe.EndPoint, connWallEe.Width).ToList();
                        // Same mitring at the end: pp[5] against the smallest-angle neighbour and
                        // pp[3] against the largest, with the moved corner again passed second.
                        if (endPoint.ToStruct() == connWallE.StartPoint.ToStruct())
                        {
                            pp[5] = FindIntersection(pp[0], pp[5], cE[5], cE[0], false, true);
                        }
                        if (endPoint.ToStruct() == connWallEe.StartPoint.ToStruct())
                        {
                            pp[3] = FindIntersection(pp[2], pp[3], cS[3], cS[2], false, true);
                        }
                        if (endPoint.ToStruct() == connWallE.EndPoint.ToStruct())
                        {
                            pp[5] = FindIntersection(pp[0], pp[5], cE[2], cE[3], false, false);
                        }
                        if (endPoint.ToStruct() == connWallEe.EndPoint.ToStruct())
                        {
                            pp[3] = FindIntersection(pp[2], pp[3], cS[0], cS[5], false, false);
                        }
                    }
                }
            }


            // The path takes the wall's own style regardless of selection.
            var objPath = Manager.ObjectsCreator.CreatePathObject(style, geometry, true, true);
            objPath.Style = style;
            // The outline runs 0→5 around the band, passing through both centre points, so the
            // mitred corners join the faces in order.
            context.BeginFigure(pp[0], true, true);
            context.LineTo(pp[1], true);
            context.LineTo(pp[2], true);
            context.LineTo(pp[3], true);
            context.LineTo(pp[4], true);
            context.LineTo(pp[5], true);

            wall.Path = objPath;
            wall.Path.Draw(dc, this, dx, dy);


        }

        /// <summary>
        /// Intersects the infinite lines through a1–a2 and b1–b2, each as A·x + B·y + C = 0 with
        /// coefficients rounded to 5 decimals. If a line's coefficients are NaN, an end of the
        /// other line is returned, chosen by that line's flag. When the lines are parallel or too
        /// close to solve, a2 is returned whatever the flags. Example: a (0,0)–(10,0) and b
        /// (5,−5)–(5,5) give A1 0 so y = 0, then x = −C2 / A2 = −50 / −10 = 5, result (5, 0).
        /// </summary>
        public PointObject FindIntersection(PointObject a1, PointObject a2, PointObject b1, PointObject b2, bool start1, bool start2)
        {
            double A1 = Math.Round(a1.Y - a2.Y, 5);
            double B1 = Math.Round(a2.X - a1.X, 5);
            double C1 = Math.Round(a1.X * a2.Y - a2.X * a1.Y, 5);

            double A2 = Math.Round(b1.Y - b2.Y, 5);
            double B2 = Math.Round(b2.X - b1.X, 5);
            double C2 = Math.Round(b1.X * b2.Y - b2.X * b1.Y, 5);



            if (double.IsNaN(A1) || double.IsNaN(B1) || double.IsNaN(C1))
            {
                if (!start2)
                    return b2;
                else
                    return b1;
            }

            if (double.IsNaN(A2) || double.IsNaN(B2) || double.IsNaN(C2))
            {

                if (!start1)
                    return a2;
                else
                    return a1;
            }

            double x;
            double y;
            // Line a counts as horizontal when A1 rounds to 0 at 2 decimals.
            if (Math.Round(A1, 2) != 0)
            {
                if (B1 != 0)
                {
                    // Substituting x = (−B1·y − C1) / A1 into line b gives y·(B2 − A2·B1 / A1) =
                    // A2·C1 / A1 − C2; a denominator rounding to 0 at one decimal is taken as
                    // parallel.
                    var denominatory = B2 - Math.Round((A2 * B1) / A1, 4);
                    if (Math.Round(denominatory, 1) == 0)
                    {
                        x = start1 ? a2.X : a2.X;
                        y = start1 ? a2.Y : a2.Y;
                    }
                    else
                    {
                        y = (((A2 * C1) / A1) - C2) / denominatory;
                        x = ((y * (-B1 / A1))) - (C1 / A1);
                    }
                }
                else
                {
                    // Line a vertical: x comes from it directly and y from line b, unless b is
                    // vertical too.
                    if (B2 == 0)
                    {
                        x = start1 ? a2.X : a2.X;
                        y = start1 ? a2.Y : a2.Y;
                    }
                    else
                    {
                        x = -C1 / A1;
                        y = ((-A2 * x) - C2) / B2;
                    }
                }
            }
            else
            {
                // Line a horizontal: if b is horizontal as well they are parallel; otherwise y
                // comes from line a and x from line b, using the vertical form when B2 is 0.
                if (Math.Round(A2, 2) == 0)
                {
                    x = start1 ? a2.X : a2.X;
                    y = start1 ? a2.Y : a2.Y;
                }
                else
                {
                    y = -C1 / B1;
                    if (B2 != 0)
                        x = ((-B2 * y) - C2) / A2;
                    else
                        x = -C2 / A2;
                }
            }

            return new PointObject(x, y);
        }

        /// <summary>
        /// Returns the first other wall touching point at either end, looking only within the first
        /// room that contains currentWall, else the first building that does, else among loose
        /// walls on layer index 1. End points must match exactly as structs; null when none
        /// matches.
        /// </summary>
        private WallObject FindConnectedWall(PointObject point, WallObject currentWall)
        {
            var r = Manager.CurrentPage.ObjectsLayers[1].Objects.FirstOrDefault(o => o is RoomObject && (o as RoomObject).Walls.Any(w => w == currentWall));
            if (r != null)
            {
                var rr = r as RoomObject;
                return rr.Walls?.FirstOrDefault(w => (w.StartPoint.ToStruct() == point.ToStruct() || w.EndPoint.ToStruct() == point.ToStruct()) && w != currentWall);
            }

            var b = Manager.CurrentPage.ObjectsLayers[1].Objects.FirstOrDefault(o => o is BuildingObject && (o as BuildingObject).Walls.Any(w => w == currentWall));
            if (b != null)
            {
                var bb = b as BuildingObject;
                return bb.Walls?.FirstOrDefault(w => (w.StartPoint.ToStruct() == point.ToStruct() || w.EndPoint.ToStruct() == point.ToStruct()) && w != currentWall);
            }

            var tcw = Manager.CurrentPage.ObjectsLayers[1].Objects.Where(o => (o is WallObject) && o != currentWall).ToList();
            if (tcw != null && tcw.Count > 0)
            {
                return tcw.FirstOrDefault(w => (w as WallObject).StartPoint.ToStruct() == point.ToStruct() || (w as WallObject).EndPoint.ToStruct() == point.ToStruct()) as WallObject;
            }

            return null;
        }

        /// <summary>
        /// Lazy form of the same search returning every matching wall and skipping zero-length
        /// ones, so callers never get a neighbour without direction. Being an iterator, it searches
        /// the page again each time the result is enumerated.
        /// </summary>
        private IEnumerable<WallObject> FindConnectedWalls(PointObject point, WallObject currentWall)
        {
            var r = Manager.CurrentPage.ObjectsLayers[1].Objects.FirstOrDefault(o => o is RoomObject && (o as RoomObject).Walls.Any(w => w == currentWall));
            if (r != null)
            {
                var rr = r as RoomObject;
                var result = rr.Walls?.Where(w => (w.StartPoint.ToStruct() == point.ToStruct() || w.EndPoint.ToStruct() == point.ToStruct()) && w != currentWall);

                foreach (var wall in result)
                {
                    if (!PointObject.IsPointsEqual(wall.StartPoint, wall.EndPoint))
                        yield return wall;
                }
            }
            else
            {
                // A wall in a room is matched only against that room's walls; buildings are
                // searched only when no room holds it, and loose walls only when neither does.
                var b = Manager.CurrentPage.ObjectsLayers[1].Objects.FirstOrDefault(o => o is BuildingObject && (o as BuildingObject).Walls.Any(w => w == currentWall));
                if (b != null)
                {
                    var bb = b as BuildingObject;
                    var result = bb.Walls?.Where(w => (w.StartPoint.ToStruct() == point.ToStruct() || w.EndPoint.ToStruct() == point.ToStruct()) && w != currentWall);
                    foreach (var wall in result)
                    {
                        if (!PointObject.IsPointsEqual(wall.StartPoint, wall.EndPoint))
                            yield return wall;
                    }
                }
                else
                {
                    var tcw = Manager.CurrentPage.ObjectsLayers[1].Objects.Where(o => (o is WallObject) && o != currentWall).ToList();
                    if (tcw != null && tcw.Count > 0)
                    {
                        var result = tcw.Where(w => (w as WallObject).StartPoint.ToStruct() == point.ToStruct() || (w as WallObject).EndPoint.ToStruct() == point.ToStruct());
                        foreach (var wall in result)
                        {
                            if (!PointObject.IsPointsEqual((wall as WallObject).StartPoint, (wall as WallObject).EndPoint))
                                yield return wall as WallObject;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws a straight line shifted by dx, dy; the pen width is Thickness as is, not divided
        /// by Zoom as ToPen does.
        /// </summary>
        public void Draw(object dc, LineObject line, double dx, double dy)
        {
            DrawingContext _dc = (DrawingContext)dc;

            StyleBase style = line.Style;
            if (style == null)
                return;

            PointObject startPoint = new PointObject(
                line.Start.X + dx,
                line.Start.Y + dy);

            PointObject endPoint = new PointObject(
                line.End.X + dx,
                line.End.Y + dy);

            DrawLine(_dc, new Pen(style.Stroke.ToBrush(), style.Thickness), true,
                ref startPoint,
                ref endPoint);

        }

        /// <summary>
        /// Fills and strokes the path geometry shifted by dx, dy; stroke width is Thickness without
        /// Zoom division.
        /// </summary>
        public void Draw(object dc, PathObject pathObject, double dx, double dy)
        {
            DrawingContext _dc = (DrawingContext)dc;

            StyleBase style = pathObject.Style;

            if (style == null)
                return;

            var sg = PathToStreamGeometry(pathObject.Geometry, dx, dy);
            _dc.DrawGeometry(
                style.Fill.ToBrush(),
                new Pen(style.Stroke.ToBrush(), style.Thickness),
                sg);
        }

        /// <summary>
        /// Stretches the whole source image into the TopLeft–BottomRight rectangle; dx and dy are
        /// not applied, and nothing is drawn without a source.
        /// </summary>
        public void Draw(object dc, ImageObject image, double dx, double dy)
        {
            DrawingContext _dc = (DrawingContext)dc;

            if (image.Image?.Source == null)
                return;

            PointObject pointA = new PointObject(0, 0);
            PointObject pointB = new PointObject(image.Image.Source.Size.Width, image.Image.Source.Size.Height);
            PointObject pointC = new PointObject(image.TopLeft.X, image.TopLeft.Y);
            PointObject pointD = new PointObject(image.BottomRight.X, image.BottomRight.Y);

            Rect rec1 = new Rect(pointA.ToStruct(), pointB.ToStruct());
            Rect rec2 = new Rect(pointC.ToStruct(), pointD.ToStruct());

            _dc.DrawImage(image.Image.Source, rec1, rec2);
        }

        /// <summary>
        /// Draws a point marker: a square of side 6 / Zoom centred on the shifted point with fixed
        /// fill and stroke colours and a 1 / Zoom stroke. Example at Zoom 2: a 3-unit square
        /// starting 1.5 units left of and above the point.
        /// </summary>
        public void Draw(object dc, PointObject point, double dx, double dy)
        {
            DrawingContext _dc = (DrawingContext)dc;

            Point start = new Point(point.X + dx - 3 / Zoom, point.Y + dy - 3 / Zoom);
            Rect pointRect = new Rect(start.X, start.Y, 6 / Zoom, 6 / Zoom);

            StyleBase style = new StyleBase()
            {
                Fill = ArgbColorModel.FromUInt32(0xFFFFFFFF),
                Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                Thickness = 1,
            };
            var pen = ToPen(style, _scaleToPage);

            _dc.FillRectangle(style.Fill.ToBrush(), pointRect);
            _dc.DrawRectangle(pen, pointRect);
        }

        /// <summary>
        /// Marks each point with a black 6×6 square centred on it, in page units with no Zoom
        /// scaling.
        /// </summary>
        void DrawSelectedObject(DrawingContext _dc, IEnumerable<PointObject> points)
        {
            foreach (PointObject point in points)
            {
                PointObject start = new PointObject(point.X - 3, point.Y - 3);
                _dc.FillRectangle(new SolidColorBrush(Colors.Black), new Rect(start.ToStruct(), new Size(6, 6)));
            }
        }

        /// <summary>
        /// Frames a device with a rectangle the size of its image, starting 8 units left of and
        /// above its position.
        /// </summary>
        void DrawSelectedObject(DrawingContext _dc, DeviceObject device)
        {
            Point start = new Point(device.Position.X - 8, device.Position.Y - 8);
            Rect pointRect = new Rect(start, device.Image.Size);

            StyleBase style = new StyleBase()
            {
                Fill = ArgbColorModel.FromUInt32(0xFFF0F8FF),
                Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                Thickness = 1,
            };
            var pen = ToPen(style, _scaleToPage);

            _dc.DrawRectangle(pen, pointRect);
        }
        /// <summary>
        /// Draws only when isStroked is set; the points are taken by reference but not changed.
        /// </summary>
        static void DrawLine(DrawingContext dc, Pen pen, bool isStroked, ref PointObject p0, ref PointObject p1)
        {
            if (isStroked)
            {
                dc.DrawLine(pen, p0.ToStruct(), p1.ToStruct());
            }
        }

        /// <summary>
        /// Fills an axis-aligned rectangle given by corner, width and height with a solid colour;
        /// no offset or Zoom applies.
        /// </summary>
        public void Fill(object dc, double x, double y, double width, double height, Color color)
        {
            DrawingContext _dc = (DrawingContext)dc;
            var brush = new SolidColorBrush(color);
            Rect fillArea = new Rect(x,
                                     y,
                                     width,
                                     height);
            _dc.FillRectangle(brush, fillArea);
        }

        /// <summary>
        /// Pen width is Thickness / Zoom passed through scale; e.g. Thickness 1 at Zoom 2 gives
        /// 0.5.
        /// </summary>
        Pen ToPen(StyleBase style, Func<double, float> scale)
        {
            return new Pen(
               style.Stroke.ToBrush(),
               scale(style.Thickness / Zoom));
        }


        /// <summary>
        /// Converts IPathGeometry into StreamGeometry
        /// Used in PathObject.Draw()
        /// </summary>
        public StreamGeometry PathToStreamGeometry(IPathGeometry pathGeom, double dx, double dy)
        {
            // Builds an Avalonia StreamGeometry from the path's figures, shifting every point by
            // dx, dy; the context is disposed by the using block before the geometry is returned.
            var geom = new StreamGeometry();
            using (StreamGeometryContext geomCtx = geom.Open())
            {
                // The fill rule comes from the source geometry, e.g. EvenOdd for the walls and
                // windows built here and NonZero for doors.
                geomCtx.SetFillRule(pathGeom.FillRule);

                foreach (var figure in pathGeom.Figures)
                {
                    // Every figure starts as filled; whether it is closed is decided by EndFigure
                    // from IsClosed.
                    geomCtx.BeginFigure(new PointObject(figure.StartPoint.X + dx, figure.StartPoint.Y + dy).ToStruct(), true);

                    foreach (var segment in figure.Segments)
                    {
                        if (segment is LineSegment line)
                        {
                            geomCtx.LineTo(new PointObject(line.Point.X + dx, line.Point.Y + dy).ToStruct());
                        }
                        else if (segment is ArcSegment arc)
                        {
                            // Arc radii come from Width and Height; the sweep is always
                            // counterclockwise, so which way the arc bends is set by the order of
                            // its end points.
                            geomCtx.ArcTo(new PointObject(arc.Point.X + dx, arc.Point.Y + dy).ToStruct(),
                                new Size(arc.Width, arc.Height),
                                arc.RotationAngle,
                                arc.IsLargeArc,
                                SweepDirection.CounterClockwise);
                        }
                        else
                        {
                            // Only line and arc segments are supported; any other segment type
                            // aborts the whole geometry with an exception.
                            throw new Exception("Segment type not implemented");
                        }
                    }

                    geomCtx.EndFigure(figure.IsClosed);
                }
            }

            return geom;
        }
    }
}
