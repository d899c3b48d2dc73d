/*
 * Lets the user draw a building as a polygon by clicking vertices on the current page. The first
 * left click creates the building on layer index 1, a section path and two vertices at the same
 * point. The second of these vertices is a rubber-band point that Move drags to the snapped cursor
 * position. Each later left click fixes that point, adds a wall and starts a new moving point. A
 * separate closing wall joins the moving point back to the first vertex. A right click or Reset
 * drops the moving point and ends the building.
 */
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;
using SchemeManager.Models.Args;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;
using System.Collections.ObjectModel;
using System.Linq;

namespace SchemeManager.Models.Tools
{
    public class BuildingTool : ITool
    {
        /// <summary>
        /// This is true between the first left click and Reset, and it decides whether a click
        /// starts a building or extends it.
        /// </summary>
        private bool beginBuild = false;
        private Manager manager;
        private BuildingObject building;
        private PathObject path;
        private IPathGeometry geometry;
        private PathGeometryContext geometryContext;
        private WallObject lastWall;
        private WallObject closingWall;
        private PointObject lastVertex;
        private PointObject currentVertex;

        public string Title => "Здание";

        public BuildingTool(Manager _manager)
        {
            manager = _manager;
        }

        public void LeftDown(InputArgs args)
        {
            var (sx, sy) = manager.Snap(args);

            if (!beginBuild)
            {
                var wallStyle = new StyleBase()
                {
                    Fill = ArgbColorModel.FromUInt32(4289309097),
                    Stroke = ArgbColorModel.FromUInt32(4278190080),
                    Thickness = 0.75
                };

                var buildingStyle = new StyleBase()
                {
                    Fill = ArgbColorModel.FromUInt32(1886453759),
                    Stroke = ArgbColorModel.FromUInt32(4278190080),
                    Thickness = 1.5
                };

                // Both points start at the click. Move changes only currentVertex's coordinates,
                // so the figure, the vertex list and the walls, which are given these same
                // instances, follow it.
                lastVertex = new PointObject(sx, sy);
                currentVertex = new PointObject(sx, sy);
                building = manager.ObjectsCreator.CreateBuilding(wallStyle, buildingStyle);

                manager.CurrentPage.ObjectsLayers[1].Objects.Add(building);
                manager.CurrentPage.SelectedObject = building;

                geometry = manager.ObjectsCreator.CreatePathGeometry(new ObservableCollection<IPathFigure>(), Avalonia.Media.FillRule.EvenOdd);
                geometryContext = manager.ObjectsCreator.CreateGeometryContext(geometry);

                path = manager.ObjectsCreator.CreatePathObject(buildingStyle, geometry, true, true);
                path.manager = manager;
                building.Sections.Add(path);

                geometryContext.BeginFigure(lastVertex, true, true);
                geometryContext.LineTo(currentVertex, true);

                building.Vertices.Add(lastVertex);
                building.Vertices.Add(currentVertex);

                lastWall = manager.ObjectsCreator.CreateWall(sx, sy, 11, building.Style);
                lastWall.StartPoint = lastVertex;
                lastWall.EndPoint = currentVertex;

                // The closing wall runs from the moving point back to the first vertex, which
                // keeps the outline closed while the user draws.
                closingWall = manager.ObjectsCreator.CreateWall(sx, sy, 11, building.Style);
                closingWall.EndPoint = lastVertex;
                closingWall.StartPoint = currentVertex;

                building.Walls.Add(lastWall);
                building.Walls.Add(closingWall);

                beginBuild = true;
            }
            else
            {
                // The dragged point becomes fixed, and a new point at the click takes over as the
                // moving one. For example, after clicks at A and then B, the vertices are A, B and
                // a moving point at B. The new wall runs from B to the moving point, and the
                // closing wall now starts at the moving point.
                lastVertex = currentVertex;
                currentVertex = new PointObject(sx, sy);

                geometryContext.LineTo(currentVertex, true);

                building.Vertices.Add(currentVertex);

                lastWall.EndPoint = lastVertex;

                lastWall = manager.ObjectsCreator.CreateWall(sx, sy, 11, building.Style);
                lastWall.StartPoint = lastVertex;
                lastWall.EndPoint = currentVertex;

                building.Walls.Add(lastWall);

                closingWall.StartPoint = lastWall.EndPoint;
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
            var (sx, sy) = manager.Snap(args);

            if (beginBuild)
            {
                currentVertex.X = sx;
                currentVertex.Y = sy;

                manager.Invalidate?.Invoke();
            }
        }

        public void Reset()
        {
            if (beginBuild)
            {
                // This undoes the rubber-band step. The closing wall is reattached to the last
                // fixed vertex, and the wall, vertex and last path segment that led to the moving
                // point are removed.
                if (lastWall != null)
                {
                    closingWall.StartPoint = lastVertex;
                    building.Walls.Remove(lastWall);
                }

                if (currentVertex != null)
                    building.Vertices.Remove(currentVertex);

                var figure = geometry?.Figures.LastOrDefault();

                if (figure != null)
                {
                    var sectionBuildingSegment = figure.Segments.LastOrDefault();

                    if (sectionBuildingSegment != null)
                        figure.Segments.Remove(sectionBuildingSegment);
                }

                // A building left with one vertex or none is removed from the layer. For example,
                // a single left click followed by a right click leaves only the first vertex, so
                // the building disappears.
                if (building.Vertices.Count <= 1)
                    manager.CurrentPage.ObjectsLayers[1].Objects.Remove(building);

                manager.Invalidate?.Invoke();
                beginBuild = false;
            }
        }

        public void RightDown(InputArgs args)
        {
            if (beginBuild)
                Reset();
        }

        public void RightUp(InputArgs args)
        {
        }

        public void OnSelectTool()
        {
        }
    }
}
