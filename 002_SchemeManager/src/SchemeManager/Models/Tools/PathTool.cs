/*
 * Draws a section outline as a closed polyline and binds it to a section model. The first left
 * click creates a path on layer 0 of the current page and adds a zero-length segment. Move keeps
 * dragging that last segment's end to the snapped pointer, and each later click fixes the point by
 * appending a new live segment. Reset, also reached by right click, drops the live segment and
 * removes the path when nothing is left. It then picks the next section model not yet used by any
 * placed path.
 */
using Avalonia.Input;
using SchemeManager.Controls.Objects;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models.Args;
using SchemeManager.Models.InfoModels;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;

namespace SchemeManager.Models.Tools
{
    public class PathTool:ModelBase, ITool
    {
        /// <summary>
        /// True between the first left click and Reset; Move and the segment-appending branch of
        /// LeftDown depend on it.
        /// </summary>
        bool beginBuild = false;
        Manager manager;
        SectionModel nextSectionModel;
        public string Title => "Раздел";
        public PathObject PathObject { get; set; }
        public IPathGeometry Geometry { get; set; }
        public List<SectionModel> Sections { get; set; }
        public SectionModel NextSectionModel
        {
            get => nextSectionModel;
            set
            {
                // While a path is being drawn, choosing another section model retargets it: its
                // model list becomes exactly the new value. Before initialization only the field
                // changes.
                if (IsInitialized && PathObject != null)
                {
                    PathObject.Models.Clear();
                    PathObject.Models.Add(value);
                } 

                this.Set(ref nextSectionModel, value);
            }
        }
        private PathGeometryContext GeometryContext { get; set; }
        public bool IsInitialized { get; set; }

        LineObject? currentLine;

        public PathTool(Manager _manager)
        {
            manager = _manager;
            // Both names refer to the same list object, so later changes to manager.Sections are
            // seen here.
            Sections = manager.Sections;
            // IsInitialized is still false here, so the setter only stores the first section, or
            // null when there are no sections.
            NextSectionModel = Sections.FirstOrDefault();
        }

        public void InitializeWorkingPath(PointObject start)
        {
            // Starts with no figures; the closed figure begun below is the one every later LineTo
            // extends.
            Geometry = manager.ObjectsCreator.CreatePathGeometry(new System.Collections.ObjectModel.ObservableCollection<IPathFigure> { }, Avalonia.Media.FillRule.EvenOdd);
            GeometryContext = manager.ObjectsCreator.CreateGeometryContext(Geometry);

            GeometryContext.BeginFigure(start, true, closed: true);

            StyleBase pathStyle = new StyleBase()
            {
                Fill = ArgbColorModel.FromUInt32(1886453759),
                Stroke = ArgbColorModel.FromUInt32(4278190080),
                Thickness = 1.5
            };
            PathObject = manager.ObjectsCreator.CreatePathObject(pathStyle, Geometry, true, true);
            PathObject.manager = manager;
            PathObject.Type = ObjectTypesEnum.Section;
            // Layer 0 is where FindNextSectionModel looks for placed paths, so the new path counts
            // as using its model straight away.
            manager.CurrentPage.ObjectsLayers[0].Objects.Add(PathObject);
            manager.CurrentPage.SelectedObject = PathObject;

            if (NextSectionModel == null)
            {
                var nexSm = FindNextSectionModel();
                if(nexSm != null) PathObject.Model = nexSm;
            }

            else PathObject.Model = NextSectionModel;

            IsInitialized = true;
        }

        public void LeftDown(InputArgs args)
        {
            var snap = manager.Snap(args);
            double nx = snap.nx;
            double ny = snap.ny;
            if (!beginBuild)
            {
                currentLine = new LineObject();
                currentLine.Start = new PointObject(nx, ny);

                // On the very first click the path begins at the snapped point; the geometry
                // context does not exist before this call.
                if (!IsInitialized) InitializeWorkingPath(currentLine.Start);
                else
                {
                    var lastFigure = Geometry.Figures.LastOrDefault();
                    if (lastFigure != null)
                    {
                        var lastSegment = lastFigure.Segments.LastOrDefault();

                        if (lastSegment != null && lastSegment is LineSegment)
                        {
                            currentLine.Start = ((LineSegment)lastSegment).Point;
                        }
                        else
                            currentLine.Start = lastFigure.StartPoint;
                    }
                    else currentLine = null;
                }

                currentLine = new LineObject();
                currentLine.Start = new PointObject(nx, ny);
                currentLine.End = new PointObject(nx, ny);

                // Adds a zero-length segment at the click point; Move then drags its end, giving
                // the rubber-band edge.
                GeometryContext.LineTo(new PointObject(nx, ny), true);

                manager.Invalidate?.Invoke();


                beginBuild = true;
                return;
            }

            if (args.Modifiers.HasFlag(KeyModifiers.Shift))
            {
                // Shift snaps the point to the start's axis with the smaller offset: start (0, 0)
                // and pointer (3, 10) give dx 3 ≤ dy 10, so x becomes 0 and the point is (0, 10).
                double dx = Math.Abs(nx - currentLine.Start.X);
                double dy = Math.Abs(ny - currentLine.Start.Y);

                if (dx <= dy)
                    nx = currentLine.Start.X;
                else ny = currentLine.Start.Y;
            }

            currentLine.End = new PointObject(nx, ny);
            // The previous live segment already ends here because Move updated it, so this new
            // segment starts out zero-length and becomes the next live one.
            GeometryContext.LineTo(currentLine.End, true);

            currentLine = new LineObject();
            currentLine.Start = new PointObject(nx, ny);
            currentLine.End = new PointObject(nx, ny);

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
                var moveFigure = Geometry.Figures?.LastOrDefault();
                // Only a LineSegment is moved; a different last segment leaves the geometry
                // unchanged while currentLine still follows the pointer.
                var moveSegment = moveFigure?.Segments?.LastOrDefault() as LineSegment;
                if (args.Modifiers.HasFlag(KeyModifiers.Shift))
                {
                    double dx = Math.Abs(nx - currentLine.Start.X);
                    double dy = Math.Abs(ny - currentLine.Start.Y);

                    if (dx <= dy)
                        nx = currentLine.Start.X;
                    else ny = currentLine.Start.Y;
                }
                currentLine.End.X = nx;
                currentLine.End.Y = ny;
                if (moveSegment != null)
                {
                    // Assigns the currentLine.End object itself, so the segment's point follows
                    // later edits to currentLine.End.
                    moveSegment.Point = currentLine.End;
                }

                manager.Invalidate?.Invoke();
            }
        }

        public void Reset()
        {
            if (beginBuild)
            {
                var deltaFigure = Geometry?.Figures?.LastOrDefault();
                if (deltaFigure != null)
                {
                    var deltaSegment = deltaFigure.Segments.LastOrDefault();
                    // The last segment is always the live one following the pointer, so removing
                    // it keeps only clicked points.
                    if (deltaSegment != null)
                        deltaFigure.Segments.Remove(deltaSegment);
                }

                // A path whose only segment was the live one ends up empty, as after a single
                // click, and is taken off the page and deselected.
                if (PathObject.Geometry.Figures.LastOrDefault().Segments.Count == 0)
                {
                    manager.CurrentPage.ObjectsLayers[0].Objects.Remove(PathObject);
                    manager.CurrentPage.SelectedObject = null;
                }

                manager.Invalidate?.Invoke();
            }
            beginBuild = false;
            // Must be cleared before NextSectionModel is assigned, otherwise the setter would
            // replace the models of the path just finished.
            IsInitialized = false;
            NextSectionModel = FindNextSectionModel();
        }

        public SectionModel? FindNextSectionModel()
        {
            // Enumerated lazily, so layer 0 of every page is scanned again for each section
            // checked below.
            var pastedSections = manager.Pages.SelectMany(p => p.ObjectsLayers[0].Objects.Where(o => o is PathObject));
            var nexSectionModel = Sections.FirstOrDefault(s => !pastedSections.Any(ps => (ps as PathObject).Models.Contains(s)));
            // When every section is used, the first one is reused; with no sections at all, null
            // is returned. E.g. sections [A, B, C] with A and C placed returns B.
            if (nexSectionModel == null) nexSectionModel = Sections.FirstOrDefault();
            return nexSectionModel;
        }

        public void RightDown(InputArgs args)
        {
            if (beginBuild)
                Reset();
        }

        public void RightUp(InputArgs args)
        {

        }

        public void OnSelectTool() { }
    }
}
