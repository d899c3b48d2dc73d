/*
 * Models a building on the scheme as shared corner vertices, walls between them and closed filled
 * sections whose corners are those vertices. A new section is started with InitializeWorkingPath.
 * It asks the ObjectsCreator for a geometry and a geometry context and keeps both in fields, so
 * later calls can append lines to that section. DeleteWall removes a wall, and how many sections
 * use both of its ends decides the outcome: nothing else changes, one section is dropped, or two
 * neighbouring sections are merged into one by walking the remaining walls. Drawing, hit testing
 * and SVG export go through the contained sections and walls. Moving shifts the vertices and the
 * zone objects shown in sections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using SchemeManager.Models.InfoModels;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;

namespace SchemeManager.Controls.Objects
{
    public class BuildingObject : ObjectBase
    {
        /// <summary>
        /// Closed filled paths of the building, each bounded by points that also appear in
        /// Vertices; the constructors attach the removal handler to the collection they create.
        /// </summary>
        private ObservableCollection<PathObject> sections;
        public ObservableCollection<PathObject> Sections
        {
            get { return sections; }
            set { Set(ref sections, value); }
        }

        /// <summary>
        /// Corner points shared by walls and sections; GetPoints returns only these, and Move
        /// shifts these rather than the walls or sections themselves.
        /// </summary>
        private ObservableCollection<PointObject> vertices;
        public ObservableCollection<PointObject> Vertices
        {
            get { return vertices; }
            set { Set(ref vertices, value); }
        }

        /// <summary>
        /// Segments between vertices; DeleteWall finds neighbouring sections and junctions by
        /// looking up each wall's StartPoint and EndPoint in section point lists and in other
        /// walls.
        /// </summary>
        private ObservableCollection<WallObject> walls;
        public ObservableCollection<WallObject> Walls
        {
            get { return walls; }
            set { Set(ref walls, value); }
        }

        private StyleBase sectionsStyle;

        public StyleBase SectionsStyle
        {
            get { return sectionsStyle; }
            set { Set(ref sectionsStyle, value); }
        }

        private double offsetX;
        public double OffsetX
        {
            get { return offsetX; }
            set { Set(ref offsetX, value); }
        }

        private double offsetY;
        public double OffsetY
        {
            get { return offsetY; }
            set { Set(ref offsetY, value); }
        }

        /// <summary>
        /// Factory for geometries, geometry contexts and path objects; only the constructor taking
        /// it sets it, and InitializeWorkingPath needs it.
        /// </summary>
        private ObjectsCreator creator;
        /// <summary>
        /// Section most recently started by InitializeWorkingPath, already added to Sections.
        /// </summary>
        public PathObject pathObject;

        /// <summary>
        /// Geometry of that working section; geometryContext writes its figure.
        /// </summary>
        public IPathGeometry geometry;

        /// <summary>
        /// Context of the working geometry; it is replaced by each InitializeWorkingPath call, so
        /// LineTo always extends the newest section.
        /// </summary>
        private PathGeometryContext geometryContext;

        public BuildingObject(ObjectsCreator _creator)
        {
            creator = _creator;
            Vertices = new ObservableCollection<PointObject>();
            Sections = new ObservableCollection<PathObject>();
            Sections.CollectionChanged += Sections_CollectionChanged;
        }

        public BuildingObject()
        {
            Vertices = new ObservableCollection<PointObject>();
            Sections = new ObservableCollection<PathObject>();
            Sections.CollectionChanged += Sections_CollectionChanged;
        }

        /// <summary>
        /// When a section is removed that has at least one model and a ShowedZones list, each shown
        /// zone model gets Pasted = false; only the first removed item is examined.
        /// </summary>
        private void Sections_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if(e.Action == NotifyCollectionChangedAction.Remove &&
                (e.OldItems[0] as PathObject).Models != null &&
                (e.OldItems[0] as PathObject).Models.Count() > 0 &&
                (e.OldItems[0] as PathObject).ShowedZones != null)
            {
                foreach(var model in (e.OldItems[0] as PathObject).ShowedZones)
                {
                    model.Pasted = false;
                }
            }
        }

        /// <summary>
        /// Initialize new section, according to chousen vertex
        /// </summary>
        /// <param name="start">start point of the new section</param>
        /// <param name="sectionStyle">chousen by default style</param>
        public void InitializeWorkingPath(PointObject start, StyleBase sectionStyle)
        {
            // Creates an empty geometry, opens a figure at start, wraps it in a path object with
            // the given style and appends it to Sections, so later LineTo calls on geometryContext
            // extend this new section.
            geometry = creator.CreatePathGeometry(new ObservableCollection<IPathFigure>());
            geometryContext = creator.CreateGeometryContext(geometry);
            geometryContext.BeginFigure(start, true, true);
            pathObject = creator.CreatePathObject(sectionStyle, geometry, true, true);
            Sections.Add(pathObject);
        }

        /// <summary>
        /// Deleting walls and empty sections, if we delete wall, that belongs to section - it`s will be deleting too
        /// </summary>
        /// <param name="wall">chousen wall</param>
        public void DeleteWall(WallObject wall)
        {
            // Sections whose point lists contain both ends of the wall; a count of 0, 1 or 2
            // selects one of the branches below, and with more than two none of them runs.
            List<PathObject> sectionsContainsWall = Sections.Where(s => s.GetPoints().Contains(wall.StartPoint) && s.GetPoints().Contains(wall.EndPoint)).ToList();

            // Wall outside every section: it is removed, then each of its endpoints that no
            // section and no remaining wall still uses is dropped from Vertices.
            if (sectionsContainsWall == null || (sectionsContainsWall != null && sectionsContainsWall.Count() == 0))
            {
                Walls.Remove(wall);
                foreach (PointObject pointToDelete in wall.GetPoints().Where(v => !Sections.Any(s => s.GetPoints().Contains(v)) && !Walls.Any(w => w.GetPoints().Contains(v))).ToList())
                    Vertices.Remove(pointToDelete);
            }

            // Wall on the outline of exactly one section: that section's models are cleared, then
            // the section and the wall are removed, while the wall's vertices stay in Vertices.
            if (sectionsContainsWall != null && sectionsContainsWall.Count() == 1)
            {
                if (sectionsContainsWall.FirstOrDefault().Models != null && 
                    sectionsContainsWall.FirstOrDefault().Models.Count > 0)
                {
                    // Removing from the last index down keeps the remaining indices valid while
                    // the list shrinks.
                    for (int i = sectionsContainsWall.FirstOrDefault().Models.Count - 1; i >= 0; i--)
                    {
                        sectionsContainsWall.FirstOrDefault().Models.RemoveAt(i);
                    }
                }
                Sections.Remove(sectionsContainsWall.FirstOrDefault());
                Walls.Remove(wall);
            }

            // Wall shared by two sections: both are replaced by one new section traced around
            // their outer outlines.
            if (sectionsContainsWall != null && sectionsContainsWall.Count() == 2)
            {
                // Two cursors start at the wall's ends and walk outward along connected walls;
                // each remembers the wall it arrived by.
                PointObject firstSidePoint = wall.StartPoint;
                WallObject firstSeachingWall = wall;
                
                PointObject secondSidePoint = wall.EndPoint;
                WallObject secondSeachingWall = wall;

                // Step past points touched by fewer than two walls other than the deleted one,
                // until reaching a junction. For example, if the start point touches only wall B,
                // the cursor moves to B's far end and checks again. On the first step the
                // searching wall is the deleted wall, so that wall is excluded.
                while (Walls.Where(w => w != wall && w.GetPoints().Contains(firstSidePoint)).Count() < 2)
                {
                    firstSeachingWall = Walls.FirstOrDefault(w => w != firstSeachingWall && w.GetPoints().Contains(firstSidePoint));
                    firstSidePoint = firstSeachingWall.GetPoints().FirstOrDefault(p => p != firstSidePoint);
                }
                
                // Same walk from the wall's end; secondSidePoint becomes the second junction.
                while (Walls.Where(w => w != wall && w.GetPoints().Contains(secondSidePoint)).Count() < 2)
                {
                    secondSeachingWall = Walls.FirstOrDefault(w => w != secondSeachingWall && w.GetPoints().Contains(secondSidePoint));
                    secondSidePoint = secondSeachingWall.GetPoints().FirstOrDefault(p => p != secondSidePoint);
                }

                // Point lists of the two old sections, taken in Sections order before the merged
                // section is added.
                List<PointObject> firstSectionPoints = sectionsContainsWall.FirstOrDefault().GetPoints().ToList();
                List<PointObject> secondSectionPoints = sectionsContainsWall.LastOrDefault().GetPoints().ToList();

                #region Создаем новую секцию

                WallObject nextWall = firstSeachingWall;
                PointObject nextPoint = firstSidePoint;
                // The merged section gets this fixed style rather than the style of either old
                // section.
                var sectionStyle = new StyleBase
                {
                    Fill = ArgbColorModel.FromUInt32(0x7099CCFF),
                    Stroke = ArgbColorModel.FromUInt32(0xFF000000),
                    Thickness = 0.5
                };
                // Starts the merged outline at the first junction; this replaces geometryContext
                // and pathObject and appends the new section, so Sections briefly holds all three.
                this.InitializeWorkingPath(nextPoint, sectionStyle);
                // First step along the first section: a wall at the junction, other than the one
                // walked in on, whose endpoints are neighbours in that section's point order.
                // Neighbours have an index difference of 1, or Count-1 for the closing pair. For
                // example, with 5 points, a wall between indices 4 and 0 has a difference of 4 and
                // qualifies.
                nextWall = Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) &&
                                                    w != nextWall &&
                                                    w != firstSeachingWall &&
                                                    firstSectionPoints.Contains(w.StartPoint) &&
                                                    firstSectionPoints.Contains(w.EndPoint) &&
                                                    (Math.Abs(firstSectionPoints.IndexOf(w.StartPoint) - firstSectionPoints.IndexOf(w.EndPoint)) == 1 ||
                                                    Math.Abs(firstSectionPoints.IndexOf(w.StartPoint) - firstSectionPoints.IndexOf(w.EndPoint)) == firstSectionPoints.Count - 1));
                // Move to the far end of the chosen wall.
                nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;

                // Follow the first section's outline, adding each point, until reaching the second
                // junction.
                while (nextPoint != secondSidePoint)
                {
                    geometryContext.LineTo(nextPoint);
                    nextWall = Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) &&
                                                    w != nextWall &&
                                                    firstSectionPoints.Contains(w.StartPoint) &&
                                                    firstSectionPoints.Contains(w.EndPoint) &&
                                                    (Math.Abs(firstSectionPoints.IndexOf(w.StartPoint) - firstSectionPoints.IndexOf(w.EndPoint)) == 1 ||
                                                    Math.Abs(firstSectionPoints.IndexOf(w.StartPoint) - firstSectionPoints.IndexOf(w.EndPoint)) == firstSectionPoints.Count - 1));
                    nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                }

                // Then follow the second section's outline back to the first junction; that
                // junction is not added again because the figure began there.
                while (nextPoint != firstSidePoint)
                {
                    geometryContext.LineTo(nextPoint);
                    nextWall = Walls.FirstOrDefault(w => w.GetPoints().Contains(nextPoint) &&
                                                    w != nextWall &&
                                                    w != secondSeachingWall &&
                                                    secondSectionPoints.Contains(w.StartPoint) &&
                                                    secondSectionPoints.Contains(w.EndPoint) &&
                                                    (Math.Abs(secondSectionPoints.IndexOf(w.StartPoint) - secondSectionPoints.IndexOf(w.EndPoint)) == 1 ||
                                                    Math.Abs(secondSectionPoints.IndexOf(w.StartPoint) - secondSectionPoints.IndexOf(w.EndPoint)) == secondSectionPoints.Count - 1));
                    nextPoint = nextPoint == nextWall.StartPoint ? nextWall.EndPoint : nextWall.StartPoint;
                }

                #endregion

                // Clear the models of both old sections and remove them, then remove the shared
                // wall; its vertices stay in Vertices.
                foreach (var s in sectionsContainsWall)
                {
                    if (s.Models != null && s.Models.Count > 0)
                    {
                        for(int i = s.Models.Count - 1; i >= 0; i--)
                        {
                            s.Models.RemoveAt(i);
                        }
                    }
                    Sections.Remove(s);
                }
                Walls.Remove(wall);
            }
        }

        public override object Copy() { throw new NotImplementedException(); }

        /// <summary>
        /// The first wall that contains the point wins, then sections are checked; false if nothing
        /// matches.
        /// </summary>
        public override bool CheckContains(PointObject point)
        {
            foreach (WallObject wall in Walls)
            {
                if (wall.CheckContains(point)) return true;
            }
            foreach (PathObject section in Sections)
            {
                if (section.CheckContains(point)) return true;
            }
            return false;
        }

        /// <summary>
        /// The order sets stacking: section fills first, then walls, then the endpoints of a
        /// selected wall, then zone objects shown in sections, and last all vertices when the
        /// building itself is selected, all within one transform.
        /// </summary>
        public override void Draw(object dc, Painter painter, double dx, double dy)
        {
            var state = base.BeginTransform(dc, painter);

            foreach (PathObject section in Sections)
                section.Draw(dc, painter, dx, dy);

            foreach (WallObject wall in Walls)
                wall.Draw(dc, painter, dx, dy);

            foreach (WallObject wall in Walls)
            { 
                if (painter.Manager.CurrentPage.SelectedObject == wall)
                {
                    foreach (var point in wall.GetPoints())
                        point.Draw(dc, painter, dx, dy);
                }
            }

            foreach (var section in Sections)
            {
                if (section.ShowedZones != null)
                {
                    foreach (var zoneModel in section.ShowedZones)
                    {
                        if (zoneModel.ZoneObject != null)
                            zoneModel.ZoneObject.Draw(dc, painter, dx, dy);
                    }
                }
            }

            if (painter.Manager.CurrentPage.SelectedObject == this)
            {
                foreach (var point in this.GetPoints())
                    point.Draw(dc, painter, dx, dy);
            }

            base.EndTransform(dc, painter, state);
        }

        /// <summary>
        /// Yields only Vertices; wall and section points are not listed separately.
        /// </summary>
        public override IEnumerable<PointObject> GetPoints()
        {
            foreach (PointObject point in Vertices)
                yield return point;
        }

        /// <summary>
        /// Shifts zone objects shown in sections, then every vertex by the same offset.
        /// </summary>
        public override void Move(double dx, double dy)
        {
            foreach (var section in Sections)
            {
                if (section.ShowedZones != null)
                {
                    foreach (var zoneModel in section.ShowedZones)
                    {
                        if (zoneModel.ZoneObject != null)
                            zoneModel.ZoneObject.Move(dx, dy);
                    }
                }
            }
            
            foreach (PointObject point in Vertices)
                point.Move(dx, dy);
        }

        /// <summary>
        /// Returns an empty string when there are no vertices; otherwise a building group with
        /// sections first (exported with true) and walls after.
        /// </summary>
        public override string ToSvgString()
        {
            if (Vertices.Count == 0)
                return string.Empty;
            StringBuilder result = new StringBuilder();
            result.Append("<g class=\"building\"> ");
            foreach (var section in Sections)
                result.Append(section.ToSvgString(true));
            foreach (var wall in Walls)
                result.Append(wall.ToSvgString());
            result.Append("</g>");
            return result.ToString();
        }
    }
}
