/*
 * Implements the interactive wall-drawing tool. The first left click starts a wall at a snapped
 * point, Move keeps dragging its free end, and a second left click fixes the end and updates the
 * building the wall belongs to. Inside a building, the second click cuts every wall the new wall
 * crosses and every section it runs across. Each cut section is replaced by two closed outlines
 * traced along the building's walls. The fields beginBuild, wall, building, p1, p2 and
 * startVertexToSnap carry the first click's results into the second, so LeftDown has to run twice
 * in that order. RightDown abandons a wall in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using SchemeManager.Models.Args;
using SchemeManager.Controls.Objects;
using SchemeManager.Models.StyleModels;
using SchemeManager.Interfaces;
using SchemeManager.Services;
using System.Collections.ObjectModel;
using SchemeManager.Models;

namespace SchemeManager.Models.Tools
{
    /// <summary>
    /// Walls, vertices and sections are tied together by shared PointObject instances. This class
    /// matches points with == and Contains far more often than with PointObject.IsPointsEqual. For
    /// that reason it always assigns the same instance, such as newVertex or a crossing point, to
    /// every wall end and section segment that meets at one place, rather than a copy with equal
    /// coordinates.
    /// </summary>
    public class WallTool : ModelBase, ITool
    {
        public string Title => "Стена";

        /// <summary>
        /// True between the first and the second left click. LeftDown uses it to choose between
        /// starting and finishing a wall, and Move only drags wall.EndPoint while it is set. It is
        /// cleared after a finished or failed second click, by Reset, and when Move finds no page.
        /// </summary>
        private bool beginBuild = false;

        private Manager manager;

        /// <summary>
        /// The wall being drawn. It is created on the first click and kept after the second. Only
        /// Move, when no page is open, sets it back to null, so RightDown and Reset leave it
        /// referenced.
        /// </summary>
        private WallObject wall;
        /// <summary>
        /// Created once and reused for the tool's whole life. Move sets its coordinates to the
        /// snapped cursor position and puts it on layer 2 of the current page if it is not there
        /// yet. Reset takes it off again.
        /// </summary>
        private PointObject pointer; // точка, которая отображается при инструменте выбранном

        /// <summary>
        /// These three fields always describe the outline most recently begun by
        /// InitializeWorkingPath. Every geometryContext.LineTo call in LeftDown therefore extends
        /// the newest outline, and once a second outline is begun the first can no longer be
        /// extended through them.
        /// </summary>
        public PathObject pathObject;
        public IPathGeometry geometry;
        private PathGeometryContext geometryContext;


        /// <summary>
        /// Only the manager is kept here. The building, the wall and the snap results are looked up
        /// afresh on each first click.
        /// </summary>
        public WallTool(Manager _manager)
        {
            manager = _manager;
            pointer = new PointObject();
        }

        /// <summary>
        /// Starts a new closed section outline at start and adds it to building.Sections at once,
        /// before any edge exists. The caller then adds edges with geometryContext.LineTo. It reads
        /// the building field, so it is only usable while the first click has found a building;
        /// with building null the Add throws. When LeftDown splits a section it normally calls this
        /// twice, once for each half, and afterwards removes the old section itself.
        /// </summary>
        public void InitializeWorkingPath(PointObject start, StyleBase sectionStyle)
        {
            geometry = manager.ObjectsCreator.CreatePathGeometry(new ObservableCollection<IPathFigure>());
            geometryContext = manager.ObjectsCreator.CreateGeometryContext(geometry);
            geometryContext.BeginFigure(start, true, true);
            pathObject = manager.ObjectsCreator.CreatePathObject(sectionStyle, geometry, true, true);
            pathObject.manager = manager;
            // Registering the outline immediately means both halves of a split already sit in
            // building.Sections when the old section is removed. It also means an outline whose
            // tracing is interrupted stays in the list.
            building.Sections.Add(pathObject);
        }

        /// <summary>
        /// The building whose wall or vertex the first click snapped to. It stays null when the
        /// wall starts in free space, and the wall is then placed on the page on its own. The
        /// second click sets it back to null.
        /// </summary>
        private BuildingObject building;
        /// <summary>
        /// Ends of the wall that the first click split, read before the split changes EndPoint.
        /// Later section lookups treat "contains p1 and p2" as "the section the new wall starts
        /// on". They are null when the wall did not start on a wall.
        /// </summary>
        private PointObject p1;
        private PointObject p2;
        /// <summary>
        /// Building vertex the first click snapped to, or null. It is the other way of identifying
        /// the start section, and the walk that searches for a section can start from it.
        /// </summary>
        private PointObject startVertexToSnap;
        /// <summary>
        /// Building vertex the second click snapped to, or null. It serves as the end target of
        /// section searches when no wall was snapped, and walls ending at it are never counted as
        /// crossings.
        /// </summary>
        private PointObject endVertexToSnap;

        /// <summary>
        /// Handles both clicks of a wall. Each click first picks a position: a wall snap point,
        /// then an existing vertex, then plain grid snapping. The first click creates the wall and
        /// links it to the building; the second ends it and rebuilds the affected walls, vertices
        /// and sections. A second click that resolves to the wall's own start vertex is ignored, so
        /// the wall stays in progress.
        /// </summary>
        public void LeftDown(InputArgs args)
        {
            (var wallToSnap, var snapPoint) = manager.SnapToWall(args, 30, 0, true);

            // While a wall inside a building is being finished, a snap onto a wall of any other
            // building is discarded, and the end falls back to vertex or plain snapping. As a
            // result, every wall the second click splits or connects to belongs to the current
            // building.
            if (beginBuild && building != null) if (!building.Walls.Contains(wallToSnap)) wallToSnap = null;

            // vertex stays null whenever a wall snap won. A click near a wall therefore never also
            // counts as a vertex snap, and startVertexToSnap and endVertexToSnap are null in that
            // case.
            PointObject vertex = null;
            double sx;
            double sy;
            // Snap priority: the point on a nearby wall, then an existing vertex (whose
            // coordinates are taken as they are), then manager.Snap. Only the vertex case hands on
            // a PointObject that can later be shared by reference.
            if (wallToSnap == null)
            {
                vertex = manager.SnapToVertex(args, 35);
                if (vertex == null) (sx, sy) = manager.Snap(args);
                else
                {
                    sx = vertex.X;
                    sy = vertex.Y;
                }
            }
            else
            {
                sx = snapPoint.X;
                sy = snapPoint.Y;
            }

            // First click: create the wall, find the building it starts in and attach the wall's
            // start to that building's geometry.
            if (!beginBuild)
            {
                // p1 and p2 are cleared so that a wall starting on a vertex or in free space does
                // not reuse the ends of a wall split by an earlier first click. Lookups in the
                // second click test them with Contains.
                p1 = null;
                p2 = null;
                startVertexToSnap = vertex;

                // Fixed style for each wall this click starts. Pieces later split off the drawn
                // wall copy wall.Style, while halves of an existing wall copy that wall's style.
                StyleBase wallStyle = new StyleBase()
                {
                    Fill = ArgbColorModel.FromUInt32(0xFFA9A9A9),
                    Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                    Thickness = 0.75
                };

                // The wall starts at the snapped point with width 8. Crossing pieces cut from it
                // later copy wall.Width, so they share this width.
                wall = manager.ObjectsCreator.CreateWall(sx, sy, 8, wallStyle);

                // Buildings are looked up only on layer 1 of the current page. Where returns an
                // empty sequence rather than null, so the Count test is what skips pages without
                // buildings. When there is none, building keeps whatever value it already had.
                var objects = manager.CurrentPage.ObjectsLayers[1].Objects.Where(o => o is BuildingObject);

                if (objects != null && objects.Count() > 0)
                {
                    // Takes the first building that owns the clicked wall or the snapped vertex.
                    // When both are null, this matches only a building whose wall or vertex list
                    // holds a null entry, so a start with neither kind of snap normally leaves
                    // building null.
                    building = objects.FirstOrDefault(b => (b as BuildingObject).Walls.Contains(wallToSnap) || (b as BuildingObject).Vertices.Contains(startVertexToSnap)) as BuildingObject;

                    if (building != null)
                    {
                        // Starting on an existing wall: the wall is cut in two at the click point,
                        // the sections bordering that wall gain the new vertex, and the drawn wall
                        // starts at it.
                        if (wallToSnap != null)
                        {
                            // p1 and p2 record the snapped wall's original ends here because its
                            // EndPoint is reassigned a few lines below. Without this record the
                            // second click could no longer recognise the start section.
                            p1 = wallToSnap.StartPoint;
                            p2 = wallToSnap.EndPoint;

                            // The snapped wall is shortened to end at newVertex, and newWall,
                            // created below, covers the rest up to endPointOfSnoped. Example: a
                            // wall from (0,0) to (10,0) clicked at (4,0) becomes (0,0)-(4,0) plus
                            // (4,0)-(10,0), both sharing the vertex at (4,0).
                            PointObject endPointOfSnoped = wallToSnap.EndPoint;
                            PointObject newVertex = new PointObject(sx, sy);
                            building.Vertices.Add(newVertex);
                            wallToSnap.EndPoint = newVertex;

                            // Only sections in which p1 and p2 are neighbours in the point list
                            // get the new vertex. Neighbours means an index gap of 1, or Count-1
                            // for the edge that closes the outline: in a 4-point section with p1
                            // at index 3 and p2 at index 0, the gap is 3, which equals Count-1.
                            // Sections holding both points as non-neighbours are left unchanged.
                            foreach (var section in building.Sections.Where(s => s.GetPoints().Contains(p1) && s.GetPoints().Contains(p2) && (Math.Abs(s.GetPoints().ToList().IndexOf(p1) - s.GetPoints().ToList().IndexOf(p2)) == 1 || Math.Abs(s.GetPoints().ToList().IndexOf(p1) - s.GetPoints().ToList().IndexOf(p2)) == (s.GetPoints().ToList().Count - 1))))
                            {
                                // secPoint1 is whichever of p1 and p2 comes first in the section's
                                // point list, and secPoint2 is the other. The three placements
                                // below put the new vertex on the edge between them.
                                var secPoint1 = section.GetPoints().FirstOrDefault(p => p == p1 || p == p2);
                                var secPoint2 = section.GetPoints().FirstOrDefault(p => (p == p1 || p == p2) && p != secPoint1);

                                // The new segment targets the shared newVertex, so the section
                                // outline and both wall halves refer to the same point object.
                                LineSegment lineSegment = new LineSegment(newVertex);

                                //секция лежит в том же порядке, что и построенная стенка
                                if ((section.Geometry.Figures[0].Segments.Last().GetPoints().Contains(secPoint1) && section.Geometry.Figures[0].StartPoint == secPoint2) || (section.Geometry.Figures[0].Segments.Last().GetPoints().Contains(secPoint2) && section.Geometry.Figures[0].StartPoint == secPoint1))
                                {
                                    // Closing-edge case: the figure starts at one end of the pair
                                    // and its last segment reaches the other end. Appending places
                                    // the new vertex on the edge between the last point and
                                    // StartPoint.
                                    section.Geometry.Figures[0].Segments.Add(lineSegment);
                                    continue;
                                }

                                //секция лежит в обратном порядке построенной стенке
                                if ((section.Geometry.Figures[0].StartPoint == secPoint1 && section.Geometry.Figures[0].Segments[0].GetPoints().Contains(secPoint2)) || (section.Geometry.Figures[0].StartPoint == secPoint2 && section.Geometry.Figures[0].Segments[0].GetPoints().Contains(secPoint1)))
                                {
                                    // First-edge case: StartPoint and the first segment's point
                                    // form the pair. Inserting at index 0 puts the new vertex
                                    // directly after StartPoint, on that edge.
                                    section.Geometry.Figures[0].Segments.Insert(0, lineSegment);
                                    continue;
                                }

                                // Any other edge: the new segment goes in front of the first
                                // segment that reaches secPoint2. The outline therefore passes
                                // through the new vertex just before arriving at secPoint2.
                                var segment = section.Geometry.Figures[0].Segments.FirstOrDefault(s => s.GetPoints().Contains(secPoint2));
                                var index = section.Geometry.Figures[0].Segments.IndexOf(segment);
                                section.Geometry.Figures[0].Segments.Insert(index, lineSegment);
                            }

                            // newWall takes the snapped wall's width, style and far half. The
                            // drawn wall starts at the same newVertex object, so all three walls
                            // meet at one shared vertex.
                            var newWall = manager.ObjectsCreator.CreateWall(sx, sy, wallToSnap.Width, wallToSnap.Style);
                            building.Walls.Add(newWall);
                            wall.StartPoint = newVertex;
                            newWall.StartPoint = newVertex;
                            newWall.EndPoint = endPointOfSnoped;
                        }
                        else if (startVertexToSnap != null)
                        {
                            // Starting on a building vertex: the wall shares that vertex object as
                            // its start, which links it into the building's topology without
                            // adding a vertex.
                            wall.StartPoint = startVertexToSnap;
                        }
                        else
                        {
                            // Otherwise the start is whichever building vertex
                            // PointObject.IsPointsEqual matches to the snapped coordinates. If
                            // none matches, StartPoint is set to null.
                            var v = building.Vertices.FirstOrDefault(p => PointObject.IsPointsEqual(p, new PointObject(sx, sy)));
                            wall.StartPoint = v;
                        }

                        // The wall is in the building's list before its end is known. The second
                        // click excludes it by reference from the crossing search, and RightDown
                        // removes it from here when a build is abandoned.
                        building.Walls.Add(wall);
                    }
                }

                // Outside any building, the wall becomes a free object on layer 1 and the page
                // selection. The second click then only sets its end point.
                if (building == null)
                {
                    manager.CurrentPage.ObjectsLayers[1].Objects.Add(wall);
                    manager.CurrentPage.SelectedObject = wall;
                }

                // From here until the next left click, Move keeps replacing wall.EndPoint with the
                // snapped cursor position.
                beginBuild = true;
                manager.Invalidate?.Invoke();
            }
            else
            {
                // Reference comparison: a second click resolving to the very vertex object the
                // wall starts from does nothing, and the build continues. A click with no vertex
                // snap always proceeds unless the start itself is null.
                if (wall.StartPoint != vertex)
                {
                    // Any exception during the building update lands in the catch below. That
                    // catch ends the wall at this click's snapped point and returns the tool to
                    // idle. Changes already made to walls, vertices and sections are not undone.
                    try
                    {
                        // Kept in a field because the crossing loop and the later branches test it
                        // long after the local snapping code.
                        endVertexToSnap = vertex;

                        if (wall != null)
                        {
                            if (building != null)
                            {
                                if (wallToSnap == null || (wallToSnap != null && building.Walls.Contains(wallToSnap)))
                                {
                                    // The building is only updated when the end is free or snaps
                                    // to one of this building's own vertices. A vertex of another
                                    // building ends the wall at a plain new point instead.
                                    if (vertex == null || (vertex != null && building.Vertices.Contains(vertex)))
                                    {
                                        // Each entry pairs a crossed wall with its crossing point.
                                        // A null wall marks a place where the new wall runs
                                        // through an existing vertex, whose object is then stored
                                        // as the point.
                                        List<Tuple<WallObject, PointObject>> crossingWalls = new List<Tuple<WallObject, PointObject>>();

                                        // The crossing test uses wall.EndPoint as Move last set
                                        // it, that is the snapped cursor position from the latest
                                        // move, not the sx and sy of this click. The wall being
                                        // snapped to is left out because the end lands on it
                                        // rather than crossing it.
                                        foreach (var anotherWall in building.Walls.Where(w => w != wall && w != wallToSnap))
                                        {
                                            var anotherWallPoints = anotherWall.GetPoints();
                                            // Walls that already share an end object with the new
                                            // wall, or that end at the snapped end vertex, only
                                            // meet it at a vertex and are skipped.
                                            if (!anotherWallPoints.Any(p => p == wall.StartPoint) && !anotherWallPoints.Any(p => p == wall.EndPoint) && anotherWall.StartPoint != endVertexToSnap && anotherWall.EndPoint != endVertexToSnap)
                                            {
                                                // Intersection of the two infinite lines. The bounds
                                                // test below keeps the point only if it lies within
                                                // the ranges of both walls.
                                                var intersectionPoint = WallsIntersection(wall.StartPoint, wall.EndPoint, anotherWall.StartPoint, anotherWall.EndPoint);

                                                // The crossing must lie between the ends of both
                                                // walls on the X axis and on the Y axis, each with a
                                                // 0.1 tolerance. The last clause drops points where
                                                // an end of the other wall and an end of the new
                                                // wall both sit within 0.1 of the crossing, so walls
                                                // that only touch there are not counted. Example:
                                                // new wall (0,0)-(10,0) and other wall (5,-5)-(5,5)
                                                // meet at (5,0), which is inside all four ranges, so
                                                // the pair is recorded.
                                                if (intersectionPoint != null &&
                                                        ((wall.StartPoint.X < intersectionPoint.X || Math.Abs(wall.StartPoint.X - intersectionPoint.X) < 0.1) && (wall.EndPoint.X > intersectionPoint.X || Math.Abs(wall.EndPoint.X - intersectionPoint.X) < 0.1) || (wall.StartPoint.X > intersectionPoint.X || Math.Abs(wall.StartPoint.X - intersectionPoint.X) < 0.1) && (wall.EndPoint.X < intersectionPoint.X || Math.Abs(wall.EndPoint.X - intersectionPoint.X) < 0.1)) &&
                                                        ((wall.StartPoint.Y < intersectionPoint.Y || Math.Abs(wall.StartPoint.Y - intersectionPoint.Y) < 0.1) && (wall.EndPoint.Y >= intersectionPoint.Y || Math.Abs(wall.EndPoint.Y - intersectionPoint.Y) < 0.1) || (wall.StartPoint.Y >= intersectionPoint.Y || Math.Abs(wall.StartPoint.Y - intersectionPoint.Y) < 0.1) && (wall.EndPoint.Y <= intersectionPoint.Y || Math.Abs(wall.EndPoint.Y - intersectionPoint.Y) < 0.1)) &&
                                                       ((anotherWall.StartPoint.X < intersectionPoint.X || Math.Abs(anotherWall.StartPoint.X - intersectionPoint.X) < 0.1) && (anotherWall.EndPoint.X > intersectionPoint.X || Math.Abs(anotherWall.EndPoint.X - intersectionPoint.X) < 0.1) || (anotherWall.StartPoint.X > intersectionPoint.X || Math.Abs(anotherWall.StartPoint.X - intersectionPoint.X) < 0.1) && (anotherWall.EndPoint.X < intersectionPoint.X || Math.Abs(anotherWall.EndPoint.X - intersectionPoint.X) < 0.1)) &&
                                                        ((anotherWall.StartPoint.Y < intersectionPoint.Y || Math.Abs(anotherWall.StartPoint.Y - intersectionPoint.Y) < 0.1) && (anotherWall.EndPoint.Y >= intersectionPoint.Y || Math.Abs(anotherWall.EndPoint.Y - intersectionPoint.Y) < 0.1) || (anotherWall.StartPoint.Y >= intersectionPoint.Y || Math.Abs(anotherWall.StartPoint.Y - intersectionPoint.Y) < 0.1) && (anotherWall.EndPoint.Y <= intersectionPoint.Y || Math.Abs(anotherWall.EndPoint.Y - intersectionPoint.Y) < 0.1)) &&
                                                    !wall.GetPoints().Any(p => Math.Abs(p.X - intersectionPoint.X) < 0.1 && Math.Abs(anotherWall.StartPoint.X - intersectionPoint.X) < 0.1 && Math.Abs(p.Y - intersectionPoint.Y) < 0.1 && Math.Abs(anotherWall.StartPoint.Y - intersectionPoint.Y) < 0.1 || Math.Abs(p.X - intersectionPoint.X) < 0.1 && Math.Abs(anotherWall.EndPoint.X - intersectionPoint.X) < 0.1 && Math.Abs(p.Y - intersectionPoint.Y) < 0.1 && Math.Abs(anotherWall.EndPoint.Y - intersectionPoint.Y) < 0.1))
                                                {
                                                    crossingWalls.Add(new Tuple<WallObject, PointObject>(anotherWall, intersectionPoint));
                                                }
                                            }
                                        }

                                        // Direction of the new wall, reused in the collinearity
                                        // test for every vertex.
                                        double wallDx = wall.EndPoint.X - wall.StartPoint.X;
                                        double wallDy = wall.EndPoint.Y - wall.StartPoint.Y;

                                        // Vertices that match either end of the wall by value are
                                        // skipped, so the wall's own end points never count as
                                        // pass-through points.
                                        foreach (var vert in building.Vertices.Where(v => !PointObject.IsPointsEqual(v, wall.StartPoint) && !PointObject.IsPointsEqual(v, wall.EndPoint)))
                                        {
                                            double vertDx = vert.X - wall.StartPoint.X;
                                            double vertDy = vert.Y - wall.StartPoint.Y;

                                            // A vertex lies on the wall when the cross product of
                                            // the wall direction and the start-to-vertex vector is
                                            // below 0.05, and the vertex is inside the wall's X
                                            // and Y range with 0.1 tolerance. Example: wall
                                            // (0,0)-(10,0) and vertex (5,0) give 10*0 - 5*0 = 0,
                                            // so the vertex counts. The cross product grows with
                                            // wall length, so a longer wall tolerates a smaller
                                            // distance from its line.
                                            if (Math.Abs(wallDx * vertDy - vertDx * wallDy) < 0.05 &&
                                                    (((wall.StartPoint.X < vert.X || Math.Abs(wall.StartPoint.X - vert.X) < 0.1) && (wall.EndPoint.X > vert.X || Math.Abs(wall.EndPoint.X - vert.X) < 0.1) || ((wall.StartPoint.X > vert.X || Math.Abs(wall.StartPoint.X - vert.X) < 0.1) && (wall.EndPoint.X < vert.X || Math.Abs(wall.EndPoint.X - vert.X) < 0.1))) &&
                                                    ((wall.StartPoint.Y < vert.Y || Math.Abs(wall.StartPoint.Y - vert.Y) < 0.1) && (wall.EndPoint.Y >= vert.Y || Math.Abs(wall.EndPoint.Y - vert.Y) < 0.1) || ((wall.StartPoint.Y >= vert.Y || Math.Abs(wall.StartPoint.Y - vert.Y) < 0.1) && (wall.EndPoint.Y <= vert.Y || Math.Abs(wall.EndPoint.Y - vert.Y) < 0.1)))))
                                            {
                                                // A wall crossing at this vertex's position is
                                                // replaced by the vertex entry. The point is then
                                                // handled once, and the existing vertex object is
                                                // reused instead of a new point being created there.
                                                foreach (var cw in crossingWalls.Where(w => PointObject.IsPointsEqual(w.Item2, vert)).ToList())
                                                {
                                                    crossingWalls.Remove(cw);
                                                }

                                                crossingWalls.Add(new Tuple<WallObject, PointObject>(null, vert));
                                            }
                                        }

                                        // The wall is cut piece by piece at each crossing, nearest
                                        // first. The final piece, from the last crossing to the
                                        // end, is handled after the loop.
                                        if (crossingWalls.Count > 0)
                                        {
                                            // These describe what the piece about to be cut starts
                                            // from. At first that is the wall split by the first
                                            // click (p1 and p2) or the start vertex; after each
                                            // crossing it becomes the crossed wall's ends and the
                                            // crossing point. Section searches use them to pick
                                            // the section on the piece's side.
                                            var currentStartWallPoint1 = p1;
                                            var currentStartWallPoint2 = p2;
                                            var currentStartVertex = startVertexToSnap;

                                            // Each pass removes one entry, unless it leaves early
                                            // through the break further down. wall.StartPoint
                                            // moves to the crossing just handled, so distances are
                                            // always measured from the start of the part still
                                            // uncut.
                                            while (crossingWalls.Count > 0)
                                            {
                                                // Linear search for the entry closest to the current
                                                // start. Example: with the start at (0,0) and
                                                // crossings at (7,0) and (3,0), len begins at 7, the
                                                // second entry gives 3 < 7, and (3,0) is handled
                                                // first.
                                                double len = Math.Sqrt(Math.Pow(crossingWalls.First().Item2.X - wall.StartPoint.X, 2) + Math.Pow(crossingWalls.First().Item2.Y - wall.StartPoint.Y, 2));
                                                var cWall = crossingWalls.First();

                                                if (crossingWalls.Count > 1)
                                                {
                                                    for (int i = 1; i < crossingWalls.Count; i++)
                                                    {
                                                        double currentLen = Math.Sqrt(Math.Pow(crossingWalls[i].Item2.X - wall.StartPoint.X, 2) + Math.Pow(crossingWalls[i].Item2.Y - wall.StartPoint.Y, 2));

                                                        if (currentLen < len)
                                                        {
                                                            len = currentLen;
                                                            cWall = crossingWalls[i];
                                                        }
                                                    }
                                                }

                                                // Crossing through a wall: cut off the piece up to
                                                // the crossing, split the crossed wall there, then
                                                // split the section the piece runs across.
                                                if (cWall.Item1 != null)
                                                {
                                                    // The piece takes the drawn wall's width and style.
                                                    // sx and sy only seed its creation; its ends are
                                                    // immediately replaced by the shared start and
                                                    // crossing points.
                                                    var crossingWall = manager.ObjectsCreator.CreateWall(sx, sy, wall.Width, wall.Style);
                                                    building.Walls.Add(crossingWall);

                                                    crossingWall.StartPoint = wall.StartPoint;
                                                    crossingWall.EndPoint = cWall.Item2;

                                                    // The drawn wall now starts at the crossing. Adding
                                                    // the crossing to the building's vertices makes it
                                                    // the shared vertex where the piece, the rest of the
                                                    // wall and both halves of the crossed wall meet.
                                                    wall.StartPoint = cWall.Item2;
                                                    building.Vertices.Add(cWall.Item2);

                                                    // A section holding the piece's start and both ends
                                                    // of the crossed wall is one the piece cuts straight
                                                    // across. A null result means the piece's start is
                                                    // not on that section, and a connecting chain of
                                                    // walls has to be found.
                                                    var section = building.Sections.FirstOrDefault(s => s.GetPoints().Contains(crossingWall.StartPoint) && s.GetPoints().Contains(cWall.Item1.StartPoint) && s.GetPoints().Contains(cWall.Item1.EndPoint));

                                                    // v becomes the crossing point, the point of
                                                    // crossingWall other than its start. The chain walk
                                                    // below continues from there.
                                                    var v = crossingWall.StartPoint;
                                                    var wallf = crossingWall;
                                                    v = wallf.GetPoints().FirstOrDefault(p => p != v);

                                                    // manyWalls collects the walls, starting with the
                                                    // piece, that form the dividing edge of the section
                                                    // being split. inserted marks that this edge is a
                                                    // chain rather than the single piece.
                                                    var inserted = false;
                                                    var manyWalls = new List<WallObject>();
                                                    manyWalls.Add(crossingWall);

                                                    // The crossed wall keeps its start and now ends at
                                                    // the crossing, and newWall covers the crossing to
                                                    // the old end. Example: a wall (5,-5)-(5,5) crossed
                                                    // at (5,0) becomes (5,-5)-(5,0) plus (5,0)-(5,5).
                                                    var previousCrossingWallEnd = cWall.Item1.EndPoint;
                                                    cWall.Item1.EndPoint = cWall.Item2;

                                                    var newWall = manager.ObjectsCreator.CreateWall(sx, sy, cWall.Item1.Width, cWall.Item1.Style);
                                                    building.Walls.Add(newWall);
                                                    newWall.StartPoint = cWall.Item2;
                                                    newWall.EndPoint = previousCrossingWallEnd;
                                                    WallObject nextSnapWall = null;
                                                    // Another pending crossing whose wall ends or point
                                                    // belong to some section. It is only used when no
                                                    // section was found directly, as the target that
                                                    // tells the chain walk where the cut should end.
                                                    var cWall2 = crossingWalls.FirstOrDefault(w => w != cWall && building.Sections.Any(s => (w.Item1 != null && s.GetPoints().Contains(w.Item1.StartPoint) && s.GetPoints().Contains(w.Item1.EndPoint)) || s.GetPoints().Contains(w.Item2)));
                                                    PointObject pointOnEnd = null;

                                                    // Midpoint of the piece. When there is neither a
                                                    // wall nor a point to aim at, it lets a section be
                                                    // matched by CheckContains instead.
                                                    var wallCenter = new PointObject((crossingWall.StartPoint.X + crossingWall.EndPoint.X) / 2.00, (crossingWall.StartPoint.Y + crossingWall.EndPoint.Y) / 2.00);

                                                    // Piece not starting on the crossed wall's section:
                                                    // choose a target first, then follow walls from the
                                                    // crossed wall until a point of a section that
                                                    // matches target and start anchor is reached.
                                                    if (section == null)
                                                    {
                                                        if (cWall2 != null)
                                                        {
                                                            // Among the crossings that touch a section, the one
                                                            // nearest the current start becomes the target. len2
                                                            // starts from the first candidate, and only strictly
                                                            // smaller distances replace it.
                                                            double len2 = Math.Sqrt(Math.Pow(cWall2.Item2.X - wall.StartPoint.X, 2) + Math.Pow(cWall2.Item2.Y - wall.StartPoint.Y, 2));

                                                            // A deferred query that runs again on every Count
                                                            // and ElementAt call. Neither crossingWalls nor
                                                            // building.Sections changes inside this loop, so
                                                            // every run yields the same sequence.
                                                            var newCrossingWalls = crossingWalls.Where(w => w != cWall && w != cWall2 && building.Sections.Any(s => (w.Item1 != null && s.GetPoints().Contains(w.Item1.StartPoint) && s.GetPoints().Contains(w.Item1.EndPoint)) || s.GetPoints().Contains(w.Item2)));

                                                            if (newCrossingWalls.Count() > 0)
                                                            {
                                                                for (int i = 0; i < newCrossingWalls.Count(); i++)
                                                                {
                                                                    double currentLen2 = Math.Sqrt(Math.Pow(newCrossingWalls.ElementAt(i).Item2.X - wall.StartPoint.X, 2) + Math.Pow(newCrossingWalls.ElementAt(i).Item2.Y - wall.StartPoint.Y, 2));

                                                                    if (currentLen2 < len2)
                                                                    {
                                                                        len2 = currentLen2;
                                                                        cWall2 = newCrossingWalls.ElementAt(i);
                                                                    }
                                                                }
                                                            }

                                                            // The target is the crossed wall of that entry, or
                                                            // its vertex when the entry is a pass-through
                                                            // vertex.
                                                            if (cWall2.Item1 != null) nextSnapWall = cWall2.Item1;
                                                            else pointOnEnd = cWall2.Item2;
                                                        }
                                                        else
                                                        {
                                                            // With no further crossing, the target is what the
                                                            // second click snapped to: the wall if there is one,
                                                            // otherwise the end vertex, which may be null.
                                                            nextSnapWall = wallToSnap;

                                                            if (nextSnapWall == null && pointOnEnd == null) pointOnEnd = endVertexToSnap;
                                                        }

                                                        // The chain goes on along the crossed wall to its
                                                        // start. A section is accepted when it holds that
                                                        // point, the target (a wall's two ends, a point, or
                                                        // the piece's midpoint) and the current start anchor
                                                        // wherever one is set.
                                                        inserted = true;
                                                        wallf = cWall.Item1;
                                                        manyWalls.Add(wallf);
                                                        v = wallf.GetPoints().FirstOrDefault(p => p != v);
                                                        section = building.Sections.FirstOrDefault(s => s.GetPoints().Contains(v) && (nextSnapWall != null && s.GetPoints().Contains(nextSnapWall.StartPoint) && s.GetPoints().Contains(nextSnapWall.EndPoint) || (s.GetPoints().Contains(pointOnEnd) || (nextSnapWall == null && pointOnEnd == null && s.CheckContains(wallCenter)))) && (currentStartVertex == null || s.GetPoints().Contains(currentStartVertex)) && (currentStartWallPoint1 == null || s.GetPoints().Contains(currentStartWallPoint1)));

                                                        // Walk: from v, take any building wall touching v
                                                        // that is not the one just used and not already in
                                                        // the chain, move v to its other end and repeat the
                                                        // search. manyWalls grows by one wall per step, and
                                                        // the walk stops with section still null if v is a
                                                        // dead end.
                                                        while (section == null)
                                                        {
                                                            wallf = building.Walls.FirstOrDefault(w => (w.GetPoints().Any(p => p == v) && w != wallf) && !manyWalls.Contains(w));

                                                            if (wallf == null) break;

                                                            v = wallf.GetPoints().FirstOrDefault(p => p != v);
                                                            section = building.Sections.FirstOrDefault(s => s.GetPoints().Contains(v) && (nextSnapWall != null && s.GetPoints().Contains(nextSnapWall.StartPoint) && s.GetPoints().Contains(nextSnapWall.EndPoint) || (s.GetPoints().Contains(pointOnEnd) || (nextSnapWall == null && pointOnEnd == null && s.CheckContains(wallCenter)))) && (currentStartVertex == null || s.GetPoints().Contains(currentStartVertex)) && (currentStartWallPoint1 == null || s.GetPoints().Contains(currentStartWallPoint1)));

                                                            manyWalls.Add(wallf);
                                                        }
                                                    }

                                                    // The walk failed. It restarts from the piece and
                                                    // the crossed wall's other half (newWall), and the
                                                    // search drops the start-anchor conditions so that a
                                                    // section reached from that side can still match.
                                                    if (section == null)
                                                    {
                                                        manyWalls.Clear();
                                                        manyWalls.Add(crossingWall);

                                                        v = crossingWall.StartPoint;
                                                        v = crossingWall.GetPoints().FirstOrDefault(p => p != v);
                                                        manyWalls.Add(newWall);
                                                        v = newWall.GetPoints().FirstOrDefault(p => p != v);

                                                        while (section == null)
                                                        {
                                                            wallf = building.Walls.FirstOrDefault(w => (w.GetPoints().Any(p => p == v) && w != wallf) && !manyWalls.Contains(w));

                                                            if (wallf == null) break;

                                                            v = wallf.GetPoints().FirstOrDefault(p => p != v);
                                                            section = building.Sections.FirstOrDefault(s => s.GetPoints().Contains(v) && (nextSnapWall != null && s.GetPoints().Contains(nextSnapWall.StartPoint) && s.GetPoints().Contains(nextSnapWall.EndPoint) || (s.GetPoints().Contains(pointOnEnd) || (nextSnapWall == null && pointOnEnd == null && s.CheckContains(wallCenter)))));

                                                            manyWalls.Add(wallf);
                                                        }
                                                    }

                                                    // Chain case: the section is divided by the path
                                                    // from the piece's start through the chain to v.
                                                    // Each half is traced from the piece's start along
                                                    // the chain, then around the section boundary,
                                                    // leaving v in one of the two directions.
                                                    if (inserted)
                                                    {
                                                        // Boundary walls at v are walls other than the
                                                        // chain's last one that have v at one end and their
                                                        // other end in the section. Normally there are two,
                                                        // and First and Last then lead around the section in
                                                        // opposite directions.
                                                        var neightBourWalls = building.Walls.Where(w => w != wallf && (v == w.EndPoint && section.GetPoints().Contains(w.StartPoint) || (v == w.StartPoint && section.GetPoints().Contains(w.EndPoint))));
                                                        var first = crossingWall.StartPoint;

                                                        StyleBase sectionStyle = new StyleBase()
                                                        {
                                                            Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                            Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                            Thickness = 1.5
                                                        };

                                                        InitializeWorkingPath(first, sectionStyle);

                                                        // Each step moves to the point of the next chain
                                                        // wall that differs from the current point, so the
                                                        // outline follows the chain from end to end.
                                                        PointObject nextPoint = first;

                                                        for (int i = 0; i < manyWalls.Count; i++)
                                                        {
                                                            nextPoint = manyWalls[i].GetPoints().FirstOrDefault(p => p != nextPoint);
                                                            geometryContext.LineTo(nextPoint);
                                                        }

                                                        WallObject nextWall = neightBourWalls.First();
                                                        nextPoint = neightBourWalls.First().GetPoints().FirstOrDefault(p => p != nextPoint);
                                                        // The old section's point list is captured once and
                                                        // serves as the adjacency reference for both
                                                        // boundary walks.
                                                        var sectionPoints = section.GetPoints().ToList();

                                                        // Boundary walk: from nextPoint, take a wall other
                                                        // than the one just used whose two ends are
                                                        // neighbours in the section's point list (index gap
                                                        // 1, or Count-1 for the closing edge). Step to its
                                                        // far end and repeat until the start point comes
                                                        // back. If no wall qualifies, nextWall is null and
                                                        // the surrounding catch ends the operation.
                                                        while (nextPoint != first)
                                                        {
                                                            geometryContext.LineTo(nextPoint);
                                                            nextWall = building.Walls.FirstOrDefault(w => (w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1))));
                                                            nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                        }

                                                        sectionStyle = new StyleBase()
                                                        {
                                                            Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                            Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                            Thickness = 1.5
                                                        };

                                                        // Second half: the same chain, then the boundary in
                                                        // the other direction through the last neighbour
                                                        // wall.
                                                        InitializeWorkingPath(first, sectionStyle);

                                                        nextPoint = first;

                                                        for (int i = 0; i < manyWalls.Count; i++)
                                                        {
                                                            nextPoint = manyWalls[i].GetPoints().FirstOrDefault(p => p != nextPoint);
                                                            geometryContext.LineTo(nextPoint);
                                                        }

                                                        nextWall = neightBourWalls.Last();
                                                        nextPoint = nextWall.GetPoints().FirstOrDefault(p => p != nextPoint);

                                                        while (nextPoint != first)
                                                        {
                                                            geometryContext.LineTo(nextPoint);
                                                            nextWall = building.Walls.FirstOrDefault(w => (w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1))));
                                                            nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                        }

                                                        // The next piece starts at this crossing, so the
                                                        // crossed wall's far ends and the crossing point
                                                        // become the anchor for the next section search.
                                                        currentStartWallPoint1 = cWall.Item1.GetPoints().FirstOrDefault(p => p != cWall.Item2);
                                                        currentStartWallPoint2 = newWall.GetPoints().FirstOrDefault(p => p != cWall.Item2);
                                                        currentStartVertex = cWall.Item2;
                                                    }
                                                    else
                                                    {
                                                        // Direct case: the piece cuts the found section. The
                                                        // neighbour walls are the section's walls that meet
                                                        // the piece's start.
                                                        var neightBourWalls = building.Walls.Where(w => w != crossingWall && (crossingWall.StartPoint == w.EndPoint && section.GetPoints().Contains(w.StartPoint) || (crossingWall.StartPoint == w.StartPoint && section.GetPoints().Contains(w.EndPoint))));

                                                        // The crossing point is added to every section that
                                                        // holds both original ends of the crossed wall,
                                                        // using the same three placements as the split on
                                                        // the first click. Those outlines then pass through
                                                        // the new vertex between the wall's two halves.
                                                        foreach (var s in building.Sections.Where(sec => sec.GetPoints().Contains(cWall.Item1.StartPoint) && sec.GetPoints().Contains(newWall.EndPoint)))
                                                        {
                                                            var secPoint1 = s.GetPoints().FirstOrDefault(p => p == cWall.Item1.StartPoint || p == newWall.EndPoint);
                                                            var secPoint2 = s.GetPoints().FirstOrDefault(p => (p == cWall.Item1.StartPoint || p == newWall.EndPoint) && p != secPoint1);

                                                            LineSegment lineSegment = new LineSegment(cWall.Item2);

                                                            //секция лежит в том же порядке, что и построенная стенка
                                                            if ((s.Geometry.Figures[0].Segments.Last().GetPoints().Contains(secPoint1) && s.Geometry.Figures[0].StartPoint == secPoint2) || (s.Geometry.Figures[0].Segments.Last().GetPoints().Contains(secPoint2) && s.Geometry.Figures[0].StartPoint == secPoint1))
                                                            {
                                                                s.Geometry.Figures[0].Segments.Add(lineSegment);
                                                                continue;
                                                            }

                                                            //секция лежит в обратном порядке построенной стенке
                                                            if ((s.Geometry.Figures[0].StartPoint == secPoint1 && s.Geometry.Figures[0].Segments[0].GetPoints().Contains(secPoint2)) || (s.Geometry.Figures[0].StartPoint == secPoint2 && s.Geometry.Figures[0].Segments[0].GetPoints().Contains(secPoint1)))
                                                            {
                                                                s.Geometry.Figures[0].Segments.Insert(0, lineSegment);
                                                                continue;
                                                            }

                                                            var segment = s.Geometry.Figures[0].Segments.FirstOrDefault(seg => seg.GetPoints().Contains(secPoint2));
                                                            var index = s.Geometry.Figures[0].Segments.IndexOf(segment);
                                                            s.Geometry.Figures[0].Segments.Insert(index, lineSegment);
                                                        }
                                                        {
                                                            // Each half starts at the crossing, runs back along
                                                            // the piece to its start, then goes around the
                                                            // section boundary. It returns to the crossing
                                                            // through one half of the crossed wall.
                                                            var first = crossingWall.EndPoint;

                                                            StyleBase sectionStyle = new StyleBase()
                                                            {
                                                                Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                                Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                                Thickness = 1.5
                                                            };

                                                            InitializeWorkingPath(first, sectionStyle);

                                                            PointObject nextPoint = crossingWall.StartPoint;

                                                            geometryContext.LineTo(nextPoint);

                                                            WallObject nextWall;

                                                            nextWall = neightBourWalls.FirstOrDefault();

                                                            // This break leaves the enclosing while loop over
                                                            // crossings, not just this block. The remaining
                                                            // crossings and the removal of the old section are
                                                            // skipped, and the outline just begun stays in
                                                            // building.Sections.
                                                            if (nextWall == null) break;

                                                            nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                            // Captured after the crossing was added to this
                                                            // section, so the two halves of the crossed wall
                                                            // pass the adjacency test and the walk can close at
                                                            // the crossing.
                                                            var sectionPoints = section.GetPoints().ToList();

                                                            while (nextPoint != first)
                                                            {
                                                                geometryContext.LineTo(nextPoint);
                                                                nextWall = building.Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1)));
                                                                nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                            }

                                                            sectionStyle = new StyleBase()
                                                            {
                                                                Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                                Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                                Thickness = 1.5
                                                            };

                                                            InitializeWorkingPath(first, sectionStyle);

                                                            nextPoint = crossingWall.StartPoint;
                                                            geometryContext.LineTo(nextPoint);

                                                            nextWall = neightBourWalls.LastOrDefault();
                                                            nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                            sectionPoints = section.GetPoints().ToList();

                                                            while (nextPoint != first)
                                                            {
                                                                geometryContext.LineTo(nextPoint);
                                                                nextWall = building.Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1)));
                                                                nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                            }

                                                            // Anchor for the next piece: the crossed wall's
                                                            // original two ends and the crossing point.
                                                            currentStartWallPoint1 = cWall.Item1.StartPoint;
                                                            currentStartWallPoint2 = newWall.EndPoint;
                                                            currentStartVertex = cWall.Item2;
                                                        }
                                                    }

                                                    // The cut section is replaced by the two outlines
                                                    // that InitializeWorkingPath has already added.
                                                    building.Sections.Remove(section);
                                                }
                                                else //если стенка пересекает еще и вершину
                                                {
                                                    // Passing through an existing vertex: the piece up
                                                    // to the vertex is split off, and the wall continues
                                                    // from that vertex object. The object is already in
                                                    // the building's vertex list, so nothing is added
                                                    // there.
                                                    var crossingWall = manager.ObjectsCreator.CreateWall(sx, sy, wall.Width, wall.Style);
                                                    building.Walls.Add(crossingWall);

                                                    crossingWall.StartPoint = wall.StartPoint;
                                                    crossingWall.EndPoint = cWall.Item2;

                                                    wall.StartPoint = cWall.Item2;

                                                    // Sections are only split when CheckContains reports
                                                    // a section holding the midpoint of the remaining
                                                    // wall, from this vertex to the current end.
                                                    // Otherwise the piece is simply added and the
                                                    // anchors stay unchanged.
                                                    var newWallCenter = new PointObject((wall.StartPoint.X + wall.EndPoint.X) / 2.00, (wall.StartPoint.Y + wall.EndPoint.Y) / 2.00);

                                                    if (building.Sections.FirstOrDefault(s => s.CheckContains(newWallCenter)) != null)
                                                    {
                                                        // The section to split holds the current start
                                                        // anchor (both ends of the last crossed wall, or the
                                                        // last vertex) together with this vertex.
                                                        var section = building.Sections.FirstOrDefault(s => (s.GetPoints().Contains(currentStartWallPoint1) && s.GetPoints().Contains(currentStartWallPoint2) || s.GetPoints().Contains(currentStartVertex)) && s.GetPoints().Contains(cWall.Item2));

                                                        var v = crossingWall.StartPoint;
                                                        var wallf = crossingWall;
                                                        v = wallf.GetPoints().FirstOrDefault(p => p != v);

                                                        var inserted = false;
                                                        var manyWalls = new List<WallObject>();
                                                        manyWalls.Add(crossingWall);

                                                        WallObject nextSnapWall = null;
                                                        var cWall2 = crossingWalls.FirstOrDefault(w => w != cWall && building.Sections.Any(s => (w.Item1 != null && s.GetPoints().Contains(w.Item1.StartPoint) && s.GetPoints().Contains(w.Item1.EndPoint)) || s.GetPoints().Contains(w.Item2)));
                                                        PointObject pointOnEnd = null;

                                                        var wallCenter = new PointObject((crossingWall.StartPoint.X + crossingWall.EndPoint.X) / 2.00, (crossingWall.StartPoint.Y + crossingWall.EndPoint.Y) / 2.00);

                                                        // Same target choice and chain walk as for a wall
                                                        // crossing, except that the section search here
                                                        // ignores the start anchor.
                                                        if (section == null)
                                                        {
                                                            if (cWall2 != null)
                                                            {
                                                                double len2 = Math.Sqrt(Math.Pow(cWall2.Item2.X - wall.StartPoint.X, 2) + Math.Pow(cWall2.Item2.Y - wall.StartPoint.Y, 2));

                                                                var newCrossingWalls = crossingWalls.Where(w => w != cWall && w != cWall2 && building.Sections.Any(s => (w.Item1 != null && s.GetPoints().Contains(w.Item1.StartPoint) && s.GetPoints().Contains(w.Item1.EndPoint)) || s.GetPoints().Contains(w.Item2)));

                                                                if (newCrossingWalls.Count() > 0)
                                                                {
                                                                    for (int i = 0; i < newCrossingWalls.Count(); i++)
                                                                    {
                                                                        double currentLen2 = Math.Sqrt(Math.Pow(newCrossingWalls.ElementAt(i).Item2.X - wall.StartPoint.X, 2) + Math.Pow(newCrossingWalls.ElementAt(i).Item2.Y - wall.StartPoint.Y, 2));

                                                                        if (currentLen2 < len2)
                                                                        {
                                                                            len2 = currentLen2;
                                                                            cWall2 = newCrossingWalls.ElementAt(i);
                                                                        }
                                                                    }
                                                                }

                                                                if (cWall2.Item1 != null) nextSnapWall = cWall2.Item1;
                                                                else pointOnEnd = cWall2.Item2;
                                                            }
                                                            else
                                                            {
                                                                nextSnapWall = wallToSnap;

                                                                if (nextSnapWall == null && pointOnEnd == null) pointOnEnd = endVertexToSnap;
                                                            }

                                                            inserted = true;
                                                            // The chain's second wall is the first building wall
                                                            // listing the vertex among its points. crossingWall
                                                            // also ends there and sits at the end of
                                                            // building.Walls, so an earlier wall at the vertex
                                                            // is taken before it.
                                                            wallf = building.Walls.FirstOrDefault(w => w.GetPoints().Contains(cWall.Item2));
                                                            manyWalls.Add(wallf);
                                                            v = wallf.GetPoints().FirstOrDefault(p => p != v);
                                                            section = building.Sections.FirstOrDefault(s => s.GetPoints().Contains(v) && (nextSnapWall != null && s.GetPoints().Contains(nextSnapWall.StartPoint) && s.GetPoints().Contains(nextSnapWall.EndPoint) || (s.GetPoints().Contains(pointOnEnd) || (nextSnapWall == null && pointOnEnd == null && s.CheckContains(wallCenter)))));

                                                            while (section == null)
                                                            {
                                                                wallf = building.Walls.FirstOrDefault(w => (w.GetPoints().Any(p => p == v) && w != wallf) && !manyWalls.Contains(w));

                                                                if (wallf == null) break;

                                                                v = wallf.GetPoints().FirstOrDefault(p => p != v);
                                                                section = building.Sections.FirstOrDefault(s => s.GetPoints().Contains(v) && (nextSnapWall != null && s.GetPoints().Contains(nextSnapWall.StartPoint) && s.GetPoints().Contains(nextSnapWall.EndPoint) || (s.GetPoints().Contains(pointOnEnd) || (nextSnapWall == null && pointOnEnd == null && s.CheckContains(wallCenter)))));

                                                                manyWalls.Add(wallf);
                                                            }
                                                        }

                                                        // Same two-outline split as in the wall-crossing
                                                        // case: from the piece's start along the chain to v,
                                                        // then around the boundary both ways.
                                                        if (inserted)
                                                        {
                                                            var neightBourWalls = building.Walls.Where(w => w != wallf && (v == w.EndPoint && section.GetPoints().Contains(w.StartPoint) || (v == w.StartPoint && section.GetPoints().Contains(w.EndPoint))));

                                                            var first = crossingWall.StartPoint;

                                                            StyleBase sectionStyle = new StyleBase()
                                                            {
                                                                Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                                Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                                Thickness = 1.5
                                                            };

                                                            InitializeWorkingPath(first, sectionStyle);

                                                            PointObject nextPoint = first;

                                                            for (int i = 0; i < manyWalls.Count; i++)
                                                            {
                                                                nextPoint = manyWalls[i].GetPoints().FirstOrDefault(p => p != nextPoint);
                                                                geometryContext.LineTo(nextPoint);
                                                            }

                                                            WallObject nextWall = neightBourWalls.First();
                                                            nextPoint = neightBourWalls.First().GetPoints().FirstOrDefault(p => p != nextPoint);
                                                            var sectionPoints = section.GetPoints().ToList();

                                                            while (nextPoint != first)
                                                            {
                                                                geometryContext.LineTo(nextPoint);
                                                                nextWall = building.Walls.FirstOrDefault(w => (w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1))));
                                                                nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                            }

                                                            sectionStyle = new StyleBase()
                                                            {
                                                                Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                                Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                                Thickness = 1.5
                                                            };

                                                            InitializeWorkingPath(first, sectionStyle);

                                                            nextPoint = first;

                                                            for (int i = 0; i < manyWalls.Count; i++)
                                                            {
                                                                nextPoint = manyWalls[i].GetPoints().FirstOrDefault(p => p != nextPoint);
                                                                geometryContext.LineTo(nextPoint);
                                                            }

                                                            nextWall = neightBourWalls.Last();
                                                            nextPoint = nextWall.GetPoints().FirstOrDefault(p => p != nextPoint);

                                                            while (nextPoint != first)
                                                            {
                                                                geometryContext.LineTo(nextPoint);
                                                                nextWall = building.Walls.FirstOrDefault(w => (w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1))));
                                                                nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Direct case: both outlines start at the vertex,
                                                            // run back along the piece, then go around the
                                                            // section in opposite directions from the piece's
                                                            // start. Nothing is inserted into section outlines
                                                            // here because the section, by the search above,
                                                            // already contains the vertex.
                                                            var neightBourWalls = building.Walls.Where(w => w != crossingWall && (crossingWall.StartPoint == w.EndPoint && section.GetPoints().Contains(w.StartPoint) || (crossingWall.StartPoint == w.StartPoint && section.GetPoints().Contains(w.EndPoint))));

                                                            var first = crossingWall.EndPoint;

                                                            StyleBase sectionStyle = new StyleBase()
                                                            {
                                                                Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                                Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                                Thickness = 1.5
                                                            };

                                                            InitializeWorkingPath(first, sectionStyle);

                                                            PointObject nextPoint = crossingWall.StartPoint;
                                                            geometryContext.LineTo(nextPoint);

                                                            WallObject nextWall = neightBourWalls.First();
                                                            nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                            var sectionPoints = section.GetPoints().ToList();

                                                            while (nextPoint != first)
                                                            {
                                                                geometryContext.LineTo(nextPoint);
                                                                nextWall = building.Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1)));
                                                                nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                            }

                                                            sectionStyle = new StyleBase()
                                                            {
                                                                Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                                Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                                Thickness = 1.5
                                                            };

                                                            InitializeWorkingPath(first, sectionStyle);

                                                            nextPoint = crossingWall.StartPoint;
                                                            geometryContext.LineTo(nextPoint);

                                                            nextWall = neightBourWalls.Last();
                                                            nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;

                                                            while (nextPoint != first)
                                                            {
                                                                geometryContext.LineTo(nextPoint);
                                                                nextWall = building.Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1)));
                                                                nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                            }
                                                        }

                                                        // Only the vertex becomes the new anchor;
                                                        // currentStartWallPoint1 and currentStartWallPoint2
                                                        // keep their previous values.
                                                        currentStartVertex = cWall.Item2;
                                                        building.Sections.Remove(section);
                                                    }
                                                }

                                                // Removal is by reference, so exactly the handled
                                                // entry goes. Entries at other points wait for the
                                                // next pass.
                                                crossingWalls.Remove(cWall);
                                            }

                                            // Last piece, when the end lands on a wall: that wall
                                            // is split at the end point as on the first click. The
                                            // section the piece crosses is then split along the
                                            // piece and the wall's halves.
                                            if (wallToSnap != null)
                                            {
                                                var p3 = wallToSnap.StartPoint;

                                                PointObject endPointOfSnoped = wallToSnap.EndPoint;
                                                PointObject newVertex = new PointObject(sx, sy);
                                                building.Vertices.Add(newVertex);
                                                wallToSnap.EndPoint = newVertex;

                                                var newWall = manager.ObjectsCreator.CreateWall(sx, sy, wallToSnap.Width, wallToSnap.Style);
                                                building.Walls.Add(newWall);
                                                newWall.StartPoint = newVertex;
                                                newWall.EndPoint = endPointOfSnoped;

                                                // The end vertex is shared by the drawn wall and
                                                // both halves of the snapped wall. The section split
                                                // only follows when CheckContains reports a section
                                                // holding the last piece's midpoint.
                                                wall.EndPoint = newVertex;
                                                var newWallCenter = new PointObject((wall.StartPoint.X + wall.EndPoint.X) / 2.00, (wall.StartPoint.Y + wall.EndPoint.Y) / 2.00);

                                                if (building.Sections.FirstOrDefault(s => s.CheckContains(newWallCenter)) != null)
                                                {
                                                    // The end vertex is added to every section holding
                                                    // both original ends of the snapped wall (p3 and
                                                    // newWall.EndPoint).
                                                    foreach (var s in building.Sections.Where(sec => sec.GetPoints().Contains(p3) && sec.GetPoints().Contains(newWall.EndPoint)))
                                                    {
                                                        var secPoint1 = s.GetPoints().FirstOrDefault(p => p == p3 || p == newWall.EndPoint);
                                                        var secPoint2 = s.GetPoints().FirstOrDefault(p => (p == p3 || p == newWall.EndPoint) && p != secPoint1);

                                                        LineSegment lineSegment = new LineSegment(newVertex);

                                                        //секция лежит в том же порядке, что и построенная стенка
                                                        if ((s.Geometry.Figures[0].Segments.Last().GetPoints().Contains(secPoint1) && s.Geometry.Figures[0].StartPoint == secPoint2) || (s.Geometry.Figures[0].Segments.Last().GetPoints().Contains(secPoint2) && s.Geometry.Figures[0].StartPoint == secPoint1))
                                                        {
                                                            s.Geometry.Figures[0].Segments.Add(lineSegment);
                                                            continue;
                                                        }

                                                        //секция лежит в обратном порядке построенной стенке
                                                        if ((s.Geometry.Figures[0].StartPoint == secPoint1 && s.Geometry.Figures[0].Segments[0].GetPoints().Contains(secPoint2)) || (s.Geometry.Figures[0].StartPoint == secPoint2 && s.Geometry.Figures[0].Segments[0].GetPoints().Contains(secPoint1)))
                                                        {
                                                            s.Geometry.Figures[0].Segments.Insert(0, lineSegment);
                                                            continue;
                                                        }

                                                        var segment = s.Geometry.Figures[0].Segments.FirstOrDefault(seg => seg.GetPoints().Contains(secPoint2));
                                                        var index = s.Geometry.Figures[0].Segments.IndexOf(segment);
                                                        s.Geometry.Figures[0].Segments.Insert(index, lineSegment);
                                                    }


                                                    // The section to split has to contain both original
                                                    // ends of the snapped wall and the drawn wall's
                                                    // current start.
                                                    var section = building.Sections.FirstOrDefault(s => s.GetPoints().Contains(p3) && s.GetPoints().Contains(newWall.EndPoint) && s.GetPoints().Contains(wall.StartPoint));

                                                    var first = wall.StartPoint;

                                                    StyleBase sectionStyle = new StyleBase()
                                                    {
                                                        Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                        Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                        Thickness = 1.5
                                                    };

                                                    InitializeWorkingPath(first, sectionStyle);

                                                    // First outline: start, then the end vertex, then
                                                    // along the shortened snapped wall to p3, then
                                                    // around the boundary back to the start.
                                                    PointObject nextPoint = wall.EndPoint;
                                                    geometryContext.LineTo(nextPoint);

                                                    WallObject nextWall = wallToSnap;
                                                    nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                    var sectionPoints = section.GetPoints().ToList();

                                                    while (nextPoint != first)
                                                    {
                                                        geometryContext.LineTo(nextPoint);
                                                        nextWall = building.Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1)));
                                                        nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                    }

                                                    sectionStyle = new StyleBase()
                                                    {
                                                        Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                        Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                        Thickness = 1.5
                                                    };

                                                    InitializeWorkingPath(first, sectionStyle);

                                                    // Second outline goes the other way: from the end
                                                    // vertex along newWall to the snapped wall's old
                                                    // end, then around the boundary.
                                                    nextPoint = wall.EndPoint;
                                                    geometryContext.LineTo(nextPoint);

                                                    nextWall = newWall;
                                                    nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;

                                                    while (nextPoint != first)
                                                    {
                                                        geometryContext.LineTo(nextPoint);
                                                        nextWall = building.Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1)));
                                                        nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                    }

                                                    building.Sections.Remove(section);
                                                }
                                            }
                                            else if (endVertexToSnap != null)
                                            {
                                                // The last piece ends on an existing vertex. Sharing
                                                // the vertex object is what links the piece into the
                                                // building.
                                                wall.EndPoint = endVertexToSnap;

                                                var wallCenter = new PointObject((wall.StartPoint.X + wall.EndPoint.X) / 2.00, (wall.StartPoint.Y + wall.EndPoint.Y) / 2.00);

                                                // Only the section that CheckContains reports as
                                                // holding the piece's midpoint is split. Its
                                                // neighbour walls are the section walls meeting the
                                                // piece's start.
                                                var section = building.Sections.FirstOrDefault(s => s.CheckContains(wallCenter));

                                                if (section != null)
                                                {
                                                    var neightBourWalls = building.Walls.Where(w => w != wall && (wall.StartPoint == w.EndPoint && section.GetPoints().Contains(w.StartPoint) || (wall.StartPoint == w.StartPoint && section.GetPoints().Contains(w.EndPoint))));

                                                    var first = wall.EndPoint;

                                                    StyleBase sectionStyle = new StyleBase()
                                                    {
                                                        Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                        Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                        Thickness = 1.5
                                                    };

                                                    InitializeWorkingPath(first, sectionStyle);

                                                    PointObject nextPoint = wall.StartPoint;
                                                    geometryContext.LineTo(nextPoint);
                                                    WallObject nextWall = neightBourWalls.First();

                                                    nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;

                                                    // A do-while, so the far end of the first neighbour
                                                    // wall is drawn before the closing test runs. This
                                                    // walk only checks that both wall ends are section
                                                    // points, not that they are neighbours in the point
                                                    // list.
                                                    do
                                                    {
                                                        geometryContext.LineTo(nextPoint);
                                                        nextWall = building.Walls.FirstOrDefault(w => (w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint)));
                                                        nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                    }
                                                    while (nextPoint != first);

                                                    sectionStyle = new StyleBase()
                                                    {
                                                        Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                        Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                        Thickness = 1.5
                                                    };

                                                    InitializeWorkingPath(first, sectionStyle);

                                                    nextPoint = wall.StartPoint;
                                                    geometryContext.LineTo(nextPoint);
                                                    nextWall = neightBourWalls.Last();
                                                    nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;

                                                    do
                                                    {
                                                        geometryContext.LineTo(nextPoint);
                                                        nextWall = building.Walls.FirstOrDefault(w => (w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint)));
                                                        nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                    }
                                                    while (nextPoint != first);

                                                    building.Sections.Remove(section);
                                                }
                                            }
                                            else
                                            {
                                                // Free end: a building vertex at the same
                                                // coordinates is reused, matched by value, and
                                                // otherwise a new vertex is added.
                                                var letNearestEndVertex = building.Vertices.FirstOrDefault(v => PointObject.IsPointsEqual(v, new PointObject(sx, sy)));

                                                if (letNearestEndVertex != null)
                                                {
                                                    wall.EndPoint = letNearestEndVertex;
                                                }
                                                else
                                                {
                                                    wall.EndPoint = new PointObject(sx, sy);
                                                    building.Vertices.Add(wall.EndPoint);
                                                }
                                            }
                                        }
                                        else if (wallToSnap != null)
                                        {
                                            // No crossings, and the end lands on a wall of this
                                            // building. p3 and p4 keep that wall's ends before it
                                            // is cut.
                                            var p3 = wallToSnap.StartPoint;
                                            var p4 = wallToSnap.EndPoint;

                                            // A section holding the start anchor (the wall split
                                            // on the first click, or the start vertex) and both
                                            // ends of the target wall is one the new wall cuts
                                            // straight across.
                                            var section = building.Sections.FirstOrDefault(s =>
                                                (s.GetPoints().Contains(p1) && s.GetPoints().Contains(p2) || s.GetPoints().Contains(startVertexToSnap)) && s.GetPoints().Contains(p3) && s.GetPoints().Contains(p4));

                                            // Otherwise a chain is grown from the start vertex
                                            // until it reaches a point of a section that also
                                            // holds the target wall. manyWalls starts with the
                                            // drawn wall itself.
                                            var v = startVertexToSnap;
                                            var wallf = wall;

                                            var inserted = false;
                                            var manyWalls = new List<WallObject>();
                                            manyWalls.Add(wall);

                                            if (section == null)
                                            {
                                                inserted = true;

                                                while (section == null)
                                                {
                                                    // Next chain wall: an unused wall touching v. If v
                                                    // has none, the fallback takes the first unused wall
                                                    // whose EndPoint is one of the drawn wall's points.
                                                    // The first condition of that fallback holds for any
                                                    // wall in the list.
                                                    wallf = building.Walls.FirstOrDefault(w => w.GetPoints().Any(p => p == v) && w != wallf && !manyWalls.Contains(w));

                                                    if (wallf == null)
                                                    {
                                                        wallf = building.Walls.FirstOrDefault(w => building.Walls.Any(aw => aw.GetPoints().Contains(w.StartPoint)) && building.Walls.Any(aw => aw.GetPoints().Contains(w.EndPoint) && aw == wall) && !manyWalls.Contains(w));

                                                        if (wallf == null) break;
                                                    }

                                                    v = wallf.GetPoints().FirstOrDefault(p => p != v);
                                                    // A section is accepted when it holds v and both
                                                    // ends of the target wall.
                                                    section = building.Sections.FirstOrDefault(s => s.GetPoints().Contains(v) && s.GetPoints().Contains(p3) && s.GetPoints().Contains(p4));

                                                    manyWalls.Add(wallf);
                                                }
                                            }

                                            // This proceeds unless a chain search was needed and
                                            // added no wall. In that case the wall just ends at a
                                            // new vertex, and the target wall stays whole.
                                            if ((inserted && manyWalls.Count > 1) || !inserted)
                                            {
                                                // The target wall is split at the end point as on
                                                // the first click, and the drawn wall ends at the
                                                // same new vertex.
                                                var p3Point = wallToSnap.EndPoint;
                                                PointObject newVertex = new PointObject(sx, sy);
                                                building.Vertices.Add(newVertex);
                                                wallToSnap.EndPoint = newVertex;

                                                var newWall = manager.ObjectsCreator.CreateWall(sx, sy, wallToSnap.Width, wallToSnap.Style);
                                                building.Walls.Add(newWall);
                                                newWall.StartPoint = newVertex;
                                                newWall.EndPoint = p3Point;

                                                wall.EndPoint = newVertex;
                                                var wallCenter = new PointObject((wall.StartPoint.X + wall.EndPoint.X) / 2.00, (wall.StartPoint.Y + wall.EndPoint.Y) / 2.00);

                                                if (building.Sections.FirstOrDefault(s => s.CheckContains(wallCenter)) != null)
                                                {
                                                    foreach (var s in building.Sections.Where(sec => sec.GetPoints().Contains(p3) && sec.GetPoints().Contains(p4)))
                                                    {
                                                        var secPoint1 = s.GetPoints().FirstOrDefault(p => p == p3 || p == p4);
                                                        var secPoint2 = s.GetPoints().FirstOrDefault(p => (p == p3 || p == p4) && p != secPoint1);

                                                        LineSegment lineSegment = new LineSegment(newVertex);

                                                        //секция лежит в том же порядке, что и построенная стенка
                                                        if ((s.Geometry.Figures[0].Segments.Last().GetPoints().Contains(secPoint1) && s.Geometry.Figures[0].StartPoint == secPoint2) || (s.Geometry.Figures[0].Segments.Last().GetPoints().Contains(secPoint2) && s.Geometry.Figures[0].StartPoint == secPoint1))
                                                        {
                                                            s.Geometry.Figures[0].Segments.Add(lineSegment);
                                                            continue;
                                                        }

                                                        //секция лежит в обратном порядке построенной стенке
                                                        if ((s.Geometry.Figures[0].StartPoint == secPoint1 && s.Geometry.Figures[0].Segments[0].GetPoints().Contains(secPoint2)) || (s.Geometry.Figures[0].StartPoint == secPoint2 && s.Geometry.Figures[0].Segments[0].GetPoints().Contains(secPoint1)))
                                                        {
                                                            s.Geometry.Figures[0].Segments.Insert(0, lineSegment);
                                                            continue;
                                                        }

                                                        var segment = s.Geometry.Figures[0].Segments.FirstOrDefault(seg => seg.GetPoints().Contains(secPoint2));
                                                        var index = s.Geometry.Figures[0].Segments.IndexOf(segment);
                                                        s.Geometry.Figures[0].Segments.Insert(index, lineSegment);
                                                    }

                                                    PointObject first;

                                                    if (!inserted)
                                                    {
                                                        first = wall.StartPoint;
                                                    }
                                                    else
                                                    {
                                                        // Chain case: the outline starts where the chain
                                                        // meets the section, which is the point of the last
                                                        // chain wall that the wall before it lacks. Example:
                                                        // for a chain [wall S-E, A S-X], the previous wall's
                                                        // points are {S, E}, so first is X.
                                                        first = manyWalls.Last().GetPoints().FirstOrDefault(p => !manyWalls.ElementAt(manyWalls.Count - 2).GetPoints().Contains(p));
                                                    }

                                                    StyleBase sectionStyle = new StyleBase()
                                                    {
                                                        Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                        Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                        Thickness = 1.5
                                                    };

                                                    InitializeWorkingPath(first, sectionStyle);

                                                    if (inserted)
                                                    {
                                                        var wallsBackOrder = manyWalls;

                                                        PointObject nextPoint = first;

                                                        // The chain is walked backwards from first to the
                                                        // drawn wall's start, and manyWalls[0], the drawn
                                                        // wall, then brings the outline to the new end
                                                        // vertex. wallsBackOrder is the same list; only the
                                                        // loop direction is reversed.
                                                        for (int i = wallsBackOrder.Count - 1; i >= 0; i--)
                                                        {
                                                            nextPoint = wallsBackOrder[i].GetPoints().FirstOrDefault(p => p != nextPoint);
                                                            geometryContext.LineTo(nextPoint);
                                                        }

                                                        // From the end vertex, this outline follows newWall
                                                        // to the target wall's old end; the second outline
                                                        // below follows the shortened target wall to p3.
                                                        WallObject nextWall = newWall;
                                                        nextPoint = newWall.EndPoint;
                                                        var sectionPoints = section.GetPoints().ToList();

                                                        while (nextPoint != first)
                                                        {
                                                            geometryContext.LineTo(nextPoint);
                                                            nextWall = building.Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1)));
                                                            nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                        }

                                                        sectionStyle = new StyleBase()
                                                        {
                                                            Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                            Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                            Thickness = 1.5
                                                        };

                                                        InitializeWorkingPath(first, sectionStyle);

                                                        wallsBackOrder = manyWalls;

                                                        nextPoint = first;

                                                        for (int i = wallsBackOrder.Count - 1; i >= 0; i--)
                                                        {
                                                            nextPoint = wallsBackOrder[i].GetPoints().FirstOrDefault(p => p != nextPoint);
                                                            geometryContext.LineTo(nextPoint);
                                                        }

                                                        nextWall = wallToSnap;
                                                        nextPoint = wallToSnap.StartPoint;

                                                        while (nextPoint != first)
                                                        {
                                                            geometryContext.LineTo(nextPoint);
                                                            nextWall = building.Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1)));
                                                            nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Direct case: each outline runs from the start to
                                                        // the end vertex, then around the boundary, through
                                                        // newWall for the first and through wallToSnap for
                                                        // the second.
                                                        geometryContext.LineTo(wall.EndPoint);

                                                        WallObject nextWall = newWall;
                                                        var nextPoint = newWall.EndPoint;
                                                        var sectionPoints = section.GetPoints().ToList();

                                                        while (nextPoint != first)
                                                        {
                                                            geometryContext.LineTo(nextPoint);
                                                            nextWall = building.Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1)));
                                                            nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                        }

                                                        sectionStyle = new StyleBase()
                                                        {
                                                            Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                            Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                            Thickness = 1.5
                                                        };

                                                        InitializeWorkingPath(first, sectionStyle);

                                                        geometryContext.LineTo(wall.EndPoint);

                                                        nextWall = wallToSnap;
                                                        nextPoint = wallToSnap.StartPoint;

                                                        while (nextPoint != first)
                                                        {
                                                            geometryContext.LineTo(nextPoint);
                                                            nextWall = building.Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1)));
                                                            nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                        }
                                                    }

                                                    // The old section is replaced by the two outlines
                                                    // just traced.
                                                    building.Sections.Remove(section);
                                                }
                                            }
                                            else
                                            {
                                                // The chain search found nothing: the wall ends at a
                                                // new vertex without splitting the target wall or
                                                // any section.
                                                var newVertex = new PointObject(sx, sy);
                                                building.Vertices.Add(newVertex);
                                                wall.EndPoint = newVertex;
                                            }
                                        }
                                        else if (endVertexToSnap != null)
                                        {
                                            // No crossings, and the end lands on a building
                                            // vertex.
                                            wall.EndPoint = endVertexToSnap;

                                            var wallCenter = new PointObject((wall.StartPoint.X + wall.EndPoint.X) / 2.00, (wall.StartPoint.Y + wall.EndPoint.Y) / 2.00);

                                            if (building.Sections.FirstOrDefault(s => s.CheckContains(wallCenter)) != null)
                                            {
                                                // A section holding the start anchor and the end
                                                // vertex is one the wall cuts straight across.
                                                var section = building.Sections.FirstOrDefault(s =>
                                                    (s.GetPoints().Contains(p1) && s.GetPoints().Contains(p2) || s.GetPoints().Contains(startVertexToSnap)) && s.GetPoints().Contains(endVertexToSnap));

                                                var v1 = startVertexToSnap;
                                                var v2 = endVertexToSnap;
                                                var wallf = wall;

                                                var inserted = false;
                                                var manyWalls = new List<WallObject>();

                                                // Checks that some section has a point at either end
                                                // of the drawn wall. While none does, the loop moves
                                                // v2 along walls away from the end vertex, with v1
                                                // trailing one step behind.
                                                var touchedSection = building.Sections.FirstOrDefault(s => s.GetPoints().Contains(wallf.StartPoint) || s.GetPoints().Contains(wallf.EndPoint));

                                                while (touchedSection == null)
                                                {
                                                    wallf = building.Walls.FirstOrDefault(w => w.GetPoints().Any(p => p == v2) && w != wallf && !manyWalls.Contains(w));
                                                    v2 = wallf.GetPoints().FirstOrDefault(p => p != v2);
                                                    v1 = wallf.GetPoints().FirstOrDefault(p => p != v2);
                                                    touchedSection = building.Sections.FirstOrDefault(s => s.GetPoints().Contains(wallf.StartPoint) || s.GetPoints().Contains(wallf.EndPoint));
                                                }

                                                // The chain begins with the wall reached above,
                                                // which is the drawn wall itself when its ends
                                                // already touch a section.
                                                manyWalls.Add(wallf);

                                                if (section == null)
                                                {
                                                    inserted = true;

                                                    while (section == null)
                                                    {
                                                        // With no start vertex, the pair is reseeded from
                                                        // the end: v1 takes v2, and v2 takes the other point
                                                        // of the current wall.
                                                        if (v1 == null)
                                                        {
                                                            v1 = v2;
                                                            v2 = wallf.GetPoints().FirstOrDefault(p => p != v1);
                                                        }

                                                        // Each step takes an unused wall at v1 and moves v1
                                                        // to its far end. A section holding both v1 and v2
                                                        // ends the walk.
                                                        wallf = building.Walls.FirstOrDefault(w => w.GetPoints().Any(p => p == v1) && w != wallf && !manyWalls.Contains(w));
                                                        v1 = wallf.GetPoints().FirstOrDefault(p => p != v1);
                                                        section = building.Sections.FirstOrDefault(s => s.GetPoints().Contains(v1) && s.GetPoints().Contains(v2));

                                                        manyWalls.Add(wallf);
                                                    }
                                                }

                                                if (inserted)
                                                {
                                                    // Boundary walls at v1, where the chain meets the
                                                    // section.
                                                    var neightBourWalls = building.Walls.Where(w => w != wallf && (v1 == w.EndPoint && section.GetPoints().Contains(w.StartPoint) || (v1 == w.StartPoint && section.GetPoints().Contains(w.EndPoint))));

                                                    // Both outlines start at v2, follow the chain to v1,
                                                    // then go around the section from v1 in opposite
                                                    // directions. This walk only checks that wall ends
                                                    // are section points.
                                                    var first = v2;

                                                    StyleBase sectionStyle = new StyleBase()
                                                    {
                                                        Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                        Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                        Thickness = 1.5
                                                    };

                                                    InitializeWorkingPath(first, sectionStyle);

                                                    PointObject nextPoint = first;

                                                    for (int i = 0; i < manyWalls.Count; i++)
                                                    {
                                                        nextPoint = manyWalls[i].GetPoints().FirstOrDefault(p => p != nextPoint);
                                                        geometryContext.LineTo(nextPoint);
                                                    }

                                                    WallObject nextWall = neightBourWalls.First();
                                                    nextPoint = neightBourWalls.First().GetPoints().FirstOrDefault(p => p != nextPoint);

                                                    while (nextPoint != first)
                                                    {
                                                        geometryContext.LineTo(nextPoint);
                                                        nextWall = building.Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint));
                                                        nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                    }

                                                    sectionStyle = new StyleBase()
                                                    {
                                                        Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                        Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                        Thickness = 1.5
                                                    };

                                                    InitializeWorkingPath(first, sectionStyle);

                                                    nextPoint = first;

                                                    for (int i = 0; i < manyWalls.Count; i++)
                                                    {
                                                        nextPoint = manyWalls[i].GetPoints().FirstOrDefault(p => p != nextPoint);
                                                        geometryContext.LineTo(nextPoint);
                                                    }

                                                    nextWall = neightBourWalls.Last();
                                                    nextPoint = neightBourWalls.Last().GetPoints().FirstOrDefault(p => p != nextPoint);

                                                    while (nextPoint != first)
                                                    {
                                                        geometryContext.LineTo(nextPoint);
                                                        nextWall = building.Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint));
                                                        nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                    }

                                                    building.Sections.Remove(section);
                                                }
                                                else
                                                {
                                                    // Direct case: the section's walls that meet the end
                                                    // vertex. If there are none, nothing is split.
                                                    var neightBourWalls = building.Walls.Where(w => w != wall && (endVertexToSnap == w.EndPoint && section.GetPoints().Contains(w.StartPoint) || (endVertexToSnap == w.StartPoint && section.GetPoints().Contains(w.EndPoint))));

                                                    if (neightBourWalls != null && neightBourWalls.Count() > 0)
                                                    {
                                                        var first = wall.StartPoint;

                                                        StyleBase sectionStyle = new StyleBase()
                                                        {
                                                            Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                            Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                            Thickness = 1.5
                                                        };

                                                        InitializeWorkingPath(first, sectionStyle);

                                                        // Outline: start, then the end vertex, then the far
                                                        // end of a boundary wall at the end vertex, then
                                                        // around the boundary back to the start.
                                                        geometryContext.LineTo(wall.EndPoint);

                                                        WallObject nextWall = neightBourWalls.FirstOrDefault();
                                                        var nextPoint = nextWall.GetPoints().FirstOrDefault(p => p != wall.EndPoint);
                                                        var sectionPoints = section.GetPoints().ToList();

                                                        while (nextPoint != first)
                                                        {
                                                            geometryContext.LineTo(nextPoint);
                                                            nextWall = building.Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1)));
                                                            nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                        }

                                                        sectionStyle = new StyleBase()
                                                        {
                                                            Fill = ArgbColorModel.FromUInt32(0x7070FFFF),
                                                            Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                                                            Thickness = 1.5
                                                        };

                                                        InitializeWorkingPath(first, sectionStyle);

                                                        geometryContext.LineTo(wall.EndPoint);

                                                        nextWall = neightBourWalls.LastOrDefault();
                                                        nextPoint = nextWall.GetPoints().FirstOrDefault(p => p != wall.EndPoint);
                                                        sectionPoints = section.GetPoints().ToList();

                                                        while (nextPoint != first)
                                                        {
                                                            geometryContext.LineTo(nextPoint);
                                                            nextWall = building.Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) && (w != nextWall) && section.GetPoints().Contains(w.StartPoint) && section.GetPoints().Contains(w.EndPoint) && (Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == 1 || Math.Abs(sectionPoints.IndexOf(w.StartPoint) - sectionPoints.IndexOf(w.EndPoint)) == (sectionPoints.Count - 1)));
                                                            nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                                                        }

                                                        building.Sections.Remove(section);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // No crossings and no wall or vertex snap: a building
                                            // vertex at the same coordinates is reused, or a new
                                            // one is added.
                                            var v = building.Vertices.FirstOrDefault(p => PointObject.IsPointsEqual(p, new PointObject(sx, sy)));
                                            if (v != null) wall.EndPoint = v;
                                            else
                                            {
                                                wall.EndPoint = new PointObject(sx, sy);
                                                building.Vertices.Add(wall.EndPoint);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The end vertex belongs to another building. The wall
                                        // ends at a plain point that joins no vertex list.
                                        wall.EndPoint = new PointObject(sx, sy);
                                    }
                                }
                                else
                                {
                                    wall.EndPoint = new PointObject(sx, sy);
                                }
                            }
                            else
                            {
                                // A free wall outside any building only gets its end set.
                                wall.EndPoint = new PointObject(sx, sy);
                            }
                        }

                        // Back to idle. The next left click starts a new wall and looks up its
                        // building again.
                        beginBuild = false;
                        building = null;
                        manager.Invalidate?.Invoke();
                    }
                    catch (Exception)
                    {
                        // Same reset as a finished wall, with the end fixed at this click's
                        // snapped point so the wall no longer follows the cursor.
                        beginBuild = false;
                        building = null;
                        wall.EndPoint = new PointObject(sx, sy);
                        manager.Invalidate?.Invoke();
                    }
                }
            }
        }

        /// <summary>
        /// Intersects the infinite lines through a1-a2 and b1-b2, returning null when they are
        /// treated as parallel; segment bounds are left to the caller. Each line is written as a*x
        /// + b*y + c = 0, with coefficients rounded to 5 decimals.
        /// </summary>
        private PointObject WallsIntersection(PointObject a1, PointObject a2, PointObject b1, PointObject b2)
        {
            // For a1=(0,0) and a2=(10,10): a = -10, b = 10, c = 0, and both points satisfy -10x +
            // 10y = 0.
            var a = Math.Round(a1.Y - a2.Y, 5);
            var b = Math.Round(a2.X - a1.X, 5);
            var c = Math.Round(a1.X * a2.Y - a2.X * a1.Y, 5);

            var d = Math.Round(b1.Y - b2.Y, 5);
            var e = Math.Round(b2.X - b1.X, 5);
            var f = Math.Round(b1.X * b2.Y - b2.X * b1.Y, 5);

            // Any NaN coordinate gives a NaN coefficient, and no point is returned.
            if (double.IsNaN(a) || double.IsNaN(b) || double.IsNaN(c)) return null;
            if (double.IsNaN(d) || double.IsNaN(e) || double.IsNaN(f)) return null;

            double x, y;

            // General case: x is eliminated using the first line. With the line above and
            // b1=(0,10), b2=(10,0): d = 10, e = 10, f = -100. The denominator is 10 - (10*10/-10)
            // = 20, so y = (0 + 100)/20 = 5 and x = 5*(-10/-10) - 0 = 5, which gives (5,5).
            if (Math.Round(a, 2) != 0)
            {
                if (b != 0)
                {
                    var denominator = e - Math.Round(d * b / a, 4);
                    // A denominator that rounds to 0 at one decimal, roughly below 0.05 in size,
                    // counts as parallel lines.
                    if (Math.Round(denominator, 1) == 0) return null;

                    y = (d * c / a - f) / denominator;
                    x = y * (-b / a) - c / a;
                }
                else
                {
                    // First line vertical (b = 0): it fixes x, and the second line gives y. A
                    // second vertical line (e = 0) is parallel.
                    if (e == 0) return null;

                    x = -c / a;
                    y = (-d * x - f) / e;
                }
            }
            else
            {
                // First line horizontal (a near 0): y = -c/b, and the second line must not be
                // horizontal too. Example: a1=(0,0), a2=(10,0), b1=(5,-5), b2=(5,5) give d = -10,
                // e = 0, f = 50, so y = 0 and x = -50/-10 = 5.
                if (Math.Round(d, 2) == 0) return null;

                y = -c / b;
                x = (e != 0) ? (-e * y - f) / d : -f / d;
            }

            return new PointObject(x, y);
        }

        /// <summary>
        /// Walls are placed by two separate presses, so button releases carry no action.
        /// </summary>
        public void LeftUp(InputArgs args)
        {
            //do nothing
        }

        public void MiddleDown(InputArgs args)
        {
            //do nothing
        }

        public void MiddleUp(InputArgs args)
        {
            //do nothing
        }

        /// <summary>
        /// Snaps the cursor marker and, during a build, the wall's free end in the same order as
        /// LeftDown. Unlike LeftDown, it does not discard wall snaps outside the current building.
        /// </summary>
        public void Move(InputArgs args)
        {
            if (manager.CurrentPage != null)
            {
                double sx;
                double sy;

                WallObject wallToSnap = null;
                PointObject snapPoint = null;

                (wallToSnap, snapPoint) = manager.SnapToWall(args, 30, 0, true);
                // A wall snap's point is replaced by a vertex snap only when no wall was found.
                if (wallToSnap == null) snapPoint = manager.SnapToVertex(args, 35);

                if (snapPoint != null)
                {
                    sx = snapPoint.X;
                    sy = snapPoint.Y;
                }
                else (sx, sy) = manager.Snap(args);

                pointer.X = sx;
                pointer.Y = sy;

                // The marker is added to the current page's layer 2 if it is not there yet. Later
                // moves only change its coordinates.
                if (!manager.CurrentPage.ObjectsLayers[2].Objects.Contains(pointer))
                {
                    manager.CurrentPage.ObjectsLayers[2].Objects.Add(pointer);
                }

                // A fresh PointObject on every move keeps the dragged end from sharing any vertex
                // object. The second click assigns the real, shared end.
                if (beginBuild && wall != null) wall.EndPoint = new PointObject(sx, sy);

                manager.Invalidate?.Invoke();
            }
            else
            {
                // With no page open, the build is abandoned. The wall reference is dropped, but
                // the wall is not removed from any list.
                if (beginBuild)
                {
                    beginBuild = false;
                    wall = null;
                }
            }
        }

        /// <summary>
        /// Returns to idle and removes the cursor marker. The wall and building fields are left as
        /// they are. It reads manager.CurrentPage, so a page has to be open.
        /// </summary>
        public void Reset()
        {
            beginBuild = false;

            if (manager.CurrentPage.ObjectsLayers[2].Objects.Contains(pointer))
            {
                manager.CurrentPage.ObjectsLayers[2].Objects.Remove(pointer);
            }

            manager.Invalidate?.Invoke();
        }

        /// <summary>
        /// Abandons a wall in progress. The wall is removed from its building's walls and from
        /// layer 1, and only one of these holds it. Splits made by the first click, such as a
        /// snapped wall cut in two and its sections' new vertex, stay in place, and building is
        /// left set.
        /// </summary>
        public void RightDown(InputArgs args)
        {
            if (beginBuild && wall != null)
            {
                if (building != null) building.Walls.Remove(wall);
                manager.CurrentPage.ObjectsLayers[1].Objects.Remove(wall);
                Reset();
            }
        }

        public void RightUp(InputArgs args)
        {
            //do nothing
        }

        /// <summary>
        /// Nothing is prepared on selection. The cursor marker first appears with the next Move.
        /// </summary>
        public void OnSelectTool()
        {
            //do nothing
        }
    }
}
