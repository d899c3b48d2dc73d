/*
 * Turns mouse input on the current page into editing actions: picking objects, dragging whole
 * objects or single vertices, attaching doors and other wall units to walls, rubber-band
 * selection, and adding a segment to a path that is in adding-segments mode. LeftDown rebuilds the
 * hit list in `objects` and chooses between grabbing a vertex, picking an object and starting a
 * selection rectangle. Move then stretches the rectangle, or updates the hover highlight, drags
 * the grabbed item by the change from `lastCapturedPoint` and tracks the nearest path edge with
 * `pointer`. LeftUp moves device zones between building sections, finishes the rectangle selection
 * and clears the drag state. Move and LeftUp depend on the fields set by LeftDown, so a press has
 * to come before the moves and the release.
 */
using Avalonia;
using SchemeManager.Controls.Objects;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models.Args;
using SchemeManager.Models.InfoModels;
using SchemeManager.Models.StyleModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SchemeManager.Models.Tools
{
    /// <summary>
    /// Selection tool. Its handlers share their per-gesture state through the private fields below,
    /// and they ask for a redraw through `manager.Invalidate`.
    /// </summary>
    public class SelectTool : ModelBase, ITool
    {
        private bool beginBuild;

        /// <summary>
        /// Gives access to the current page, painter, snapping helpers, zone and section lists, and
        /// the redraw callback.
        /// </summary>
        private Manager manager;

        private PointObject savePoint;

        /// <summary>
        /// Object under the cursor as found by LeftDown's hit test. Later matches in the `objects`
        /// list replace earlier ones.
        /// </summary>
        private IObject clickedObject;

        /// <summary>
        /// Set at the end of LeftDown's object-pick step and cleared in LeftUp. While it is set,
        /// Move drags the selected object.
        /// </summary>
        private bool objectCaptured;

        private PointObject capturedPoint;

        /// <summary>
        /// Reference point for incremental drag deltas, in snapped coordinates for most objects.
        /// Each Move computes the delta from it and then resets it to the new cursor position.
        /// Example: a reference of (10,10) and a snapped cursor at (12,15) give a delta of (2,5),
        /// and the new reference becomes (12,15).
        /// </summary>
        private PointObject lastCapturedPoint;

        /// <summary>
        /// Vertex of the selected object grabbed in LeftDown. While it is set, Move shifts only
        /// this point and LeftUp checks which zones the reshaped section still holds.
        /// </summary>
        private PointObject movablePoint;

        private WallObject wall = null;

        /// <summary>
        /// Object currently highlighted on hover. Move switches the old highlight off before it
        /// switches a new one on.
        /// </summary>
        private IObject highlitedObject = null;

        /// <summary>
        /// Preview point placed on layer 2 in adding-segments mode, at the chosen point on the
        /// nearest edge. LeftDown inserts the new line segment at its position.
        /// </summary>
        private PointObject pointer = null;

        /// <summary>
        /// Start and end of the path edge nearest the cursor. Move sets them, and LeftDown uses
        /// them to find where the new segment goes.
        /// </summary>
        PointObject pathPoint1 = null;

        PointObject pathPoint2 = null;


        /// <summary>
        /// True from a press that selected nothing until the release. During that time Move resizes
        /// the selection rectangle instead of dragging anything.
        /// </summary>
        bool selectionStarted = false;

        /// <summary>
        /// Style of the rubber-band rectangle drawn during area selection.
        /// </summary>
        StyleBase selectionRectangleStyle;

        /// <summary>
        /// Hit-test list rebuilt on every left press. It holds the grid, then the substrate if
        /// there is one, then the objects of each layer in layer order, with each wall's children
        /// right after that wall. LeftUp reuses it for rectangle selection.
        /// </summary>
        List<IObject> objects;

        public string Title { get { return "Выбор объекта"; } }


        /// <summary>
        /// Filled by OnSelectTool with the substrate and the objects of every layer.
        /// </summary>
        public List<IObject> AllObjects { get; set; }

        public SelectTool(Manager _manager)
        {

            this.manager = _manager;
            savePoint = new PointObject();
            selectionRectangleStyle = new StyleBase { Stroke = ArgbColorModel.FromUInt32(0xDD5599FF), Fill = ArgbColorModel.FromUInt32(0x4488BBFF), Thickness = 0.1 };

            this.AllObjects = new List<IObject>();
        }

        /// <summary>
        /// Handles a left press. In adding-segments mode it inserts a segment at the pointer.
        /// Otherwise it hit-tests the page in this order: vertices of the selected object, then
        /// objects, then a building's zones and wall children. It then fixes the drag reference
        /// point and may start a selection rectangle.
        /// </summary>
        public void LeftDown(InputArgs args)
        {

            // Every press drops the previous multi-selection, so a rectangle selection lasts only
            // until the next click.
            if (manager.CurrentPage?.SelectedObjects != null)
            {
                manager.CurrentPage.SelectedObjects.Clear();
            }

            objects = new List<IObject>();

            if (manager.CurrentPage != null)
            {
                // The insertion branch runs only when Move has placed a pointer, meaning an edge
                // was within range of the cursor.
                if (manager.CurrentPage.SelectedObject != null && manager.CurrentPage.SelectedObject is PathObject && ((PathObject)manager.CurrentPage.SelectedObject).addingSegmentsMode && pointer != null)
                {
                    PathObject pathObj = manager.CurrentPage.SelectedObject as PathObject;

                    //Добавить отрезок на место верхней точки
                    if (pathPoint1 != null && pathPoint2 != null)
                    {
                        var lineSeg = new LineSegment(pointer);
                        // Edges are pairs of consecutive points, plus a last edge that closes from
                        // the final point back to the first. When the edge ends at the first point
                        // it is that closing edge, so the segment is appended to the end.
                        if (pathPoint2 == pathObj.GetPoints().First())
                        {
                            pathObj.Geometry.Figures[0].Segments.Add(lineSeg);
                        }
                        else if (pathPoint1 == pathObj.GetPoints().First())
                        {
                            // When the edge starts at the first point, the segment goes at the
                            // front of the segment list.
                            pathObj.Geometry.Figures[0].Segments.Insert(0, lineSeg);
                        }
                        else
                        {
                            // Otherwise the segment is inserted just before the segment whose
                            // first point is the edge's end point.
                            var seg = pathObj.Geometry.Figures[0].Segments.FirstOrDefault(s => s.GetPoints().First() == pathPoint2);
                            int index = pathObj.Geometry.Figures[0].Segments.IndexOf(seg); //индекс нового отрезка

                            pathObj.Geometry.Figures[0].Segments.Insert(index, lineSeg);
                        }
                    }

                    // The mode is left after one click, so each new segment needs the mode turned
                    // on again.
                    pathObj.addingSegmentsMode = false;

                    //Удаляем указатель
                    if (manager.CurrentPage.ObjectsLayers[2].Objects.Contains(pointer))
                    {
                        manager.CurrentPage.ObjectsLayers[2].Objects.Remove(pointer);
                    }
                    pointer = null;

                }
                else
                {
                    if (pointer != null)
                    {
                        //Удаляем указатель
                        if (manager.CurrentPage.ObjectsLayers[2].Objects.Contains(pointer))
                        {
                            manager.CurrentPage.ObjectsLayers[2].Objects.Remove(pointer);
                        }
                        pointer = null;
                    }

                    // The grid and substrate go in first. The last containing object wins in the
                    // hit test, so any layer object under the cursor takes priority over them.
                    objects.Add(manager.CurrentPage.Grid);
                    if (manager.CurrentPage.Substrate != null)
                    {
                        objects.Add(manager.CurrentPage.Substrate);
                    }
                    movablePoint = null;
                    clickedObject = null;

                    var layerObjects = manager.CurrentPage.ObjectsLayers.Select(f => f.Objects.Select(t => t)).ToList();
                    double x = args.X;
                    double y = args.Y;

                    foreach (var layer in layerObjects)
                    {
                        foreach (var o in layer)
                        {
                            objects.Add(o);
                            // Wall children are added right after their wall, so a door or opening
                            // on a wall beats the wall itself in the hit test.
                            if (o is WallObject wall)
                            {
                                if (wall.Children != null && wall.Children.Count > 0)
                                {
                                    foreach (var child in wall.Children)
                                    {
                                        objects.Add(child as IObject);
                                    }
                                }
                            }
                        }
                    }

                    ///ВЫБОР УГЛА УЧАСТКА/ЗДАНИЯ///
                    if (manager.CurrentPage.SelectedObject != null && !(manager.CurrentPage.SelectedObject is DeviceObject) && !(manager.CurrentPage.SelectedObject is IWallUnit) && !(manager.CurrentPage.SelectedObject is TextObject)) // выбор точек объекта
                    {
                        foreach (var p in manager.CurrentPage.SelectedObject.GetPoints())
                        {
                            // The tolerance shrinks as the zoom grows so the grab radius stays
                            // similar on screen. At zoom 2 it is 5/1 = 5. At zoom 100 it is 5/50 =
                            // 0.1. At zoom 200 it would be 0.05, which is raised to 0.1. When
                            // several vertices are in range, the last one wins.
                            double tolerance = 5 / (manager.Painter.Zoom / 2);
                            //не даем возможность выбрать слишком маленький размер указателя
                            if (tolerance < 0.1)
                            {
                                tolerance = 0.1;
                            }
                            if (PointObject.IsPointsEqual(p, new PointObject(x, y), tolerance))
                            {
                                movablePoint = p;
                            }
                        }
                    }

                    /// ВЫБОР ЭЛЕМЕНТА ///
                    if (movablePoint == null)
                    {
                        //чтобы при клике и перетаскивании объекта происходил выбор объекта под указателем
                        foreach (var o in objects)
                        {
                            // There is no break, so the last object in the list that contains the
                            // point becomes the clicked object.
                            if (o.CheckContains(new PointObject(x,y)))
                            {
                                clickedObject = o;
                            }

                            // если здание, то выбор зоны участка/сооружения
                            if (clickedObject is BuildingObject)
                            {
                                // When the hit is a building, a shown zone under the cursor in a
                                // section that has models replaces the building as the clicked
                                // object.
                                foreach (var section in (clickedObject as BuildingObject).Sections)
                                {
                                    if (section.Models.Count > 0)
                                    {
                                        foreach (var model in section.Models)
                                        {
                                            foreach (var showedZone in section.ShowedZones)
                                            {
                                                if (showedZone.ZoneObject != null && showedZone.ZoneObject.CheckContains(new PointObject(x, y)))
                                                {
                                                    clickedObject = showedZone.ZoneObject;
                                                }
                                            }
                                        }
                                    }
                                }

                                // если здание, то выбор стены или проема/ворот
                                if (clickedObject is BuildingObject)
                                {
                                    // When the hit is still the building, a wall child under the
                                    // cursor replaces it. If children on several walls match, the
                                    // last wall wins.
                                    foreach (var buildingWall in (clickedObject as BuildingObject).Walls)
                                    {
                                        IWallUnit childObject = buildingWall.Children.FirstOrDefault(c => (c as IObject).CheckContains(new PointObject(x, y)));
                                        if (childObject != null)
                                        {
                                            clickedObject = childObject as IObject;
                                        }
                                    }
                                }
                            }
                        }

                        // The selection changes only when the clicked object differs from the
                        // current one. Otherwise the else branch may drill down into a wall.
                        if (manager.CurrentPage.SelectedObject != clickedObject) // выбор элемента
                        {
                            //если это зона с водой/без воды и выбрана стена/проем то не выбираем зону, а стену/проем
                            if (clickedObject is BuildingObject && manager.CurrentPage.SelectedObject is WallObject
                                && (clickedObject as BuildingObject).Walls.Contains(manager.CurrentPage.SelectedObject)
                                && manager.CurrentPage.SelectedObject.CheckContains(new PointObject(x, y)))
                            {

                            }
                            else
                            {
                                // A new single selection also clears the multi-selection list.
                                manager.CurrentPage.SelectedObject = clickedObject;
                                if (manager.CurrentPage.SelectedObjects != null)
                                {
                                    manager.CurrentPage.SelectedObjects.Clear();
                                }
                                manager.Invalidate?.Invoke();
                            }
                        }
                        //Если кликнули на корпус выбираем стену внутри если есть
                        else if (clickedObject is BuildingObject
                            && movablePoint == null
                            && manager.CurrentPage.SelectedObject == clickedObject)
                        {
                            // Clicking a building that is already selected selects the wall under
                            // the cursor. Two clicks therefore go from building to wall.
                            foreach (var wall in (clickedObject as BuildingObject).Walls)
                            {
                                if (wall.CheckContains(new PointObject(x, y)))
                                {
                                    manager.CurrentPage.SelectedObject = wall;
                                }
                            }
                        }

                        // Set whenever no vertex was grabbed, even if nothing was hit. Move drags
                        // only while a selected object exists.
                        objectCaptured = true;
                    }

                    // A vertex drag starts from the vertex's own coordinates. The first Move then
                    // places the vertex exactly on the snapped cursor. Example: a vertex at
                    // (3.9,4.1) and a snapped cursor at (4,4) give a delta of (0.1,-0.1), which
                    // puts the vertex on (4,4). Devices and text keep raw coordinates, which
                    // matches what Move does.
                    lastCapturedPoint = new PointObject(args.X, args.Y);
                    if (movablePoint != null)
                    {
                        lastCapturedPoint = new PointObject(movablePoint.X, movablePoint.Y);
                    }
                    else if (manager.CurrentPage.SelectedObject?.Type != ObjectTypesEnum.Device && manager.CurrentPage.SelectedObject?.Type != ObjectTypesEnum.Text)
                    {
                        (lastCapturedPoint.X, lastCapturedPoint.Y) = manager.Snap(args);
                    }
                    // Raw press position.
                    capturedPoint = new PointObject(args.X, args.Y);

                    //Если не выделили никакой объект прыгаем в выделение прямоугольником
                    if(movablePoint == null)
                    {
                        // A click that left nothing selected, or left only the grid rectangle
                        // selected, starts a rubber-band rectangle anchored at the raw press
                        // point.
                        if ((manager.CurrentPage.SelectedObject == null) || ((manager.CurrentPage.SelectedObject is RectangleObject) && (manager.CurrentPage.SelectedObject as RectangleObject).IsGrid == true))
                        {
                            //Добавляем прямоугольник
                            selectionStarted = true;
                            manager.CurrentPage.SelectionRectangle = manager.ObjectsCreator.CreateRectangle(args.X, args.Y, selectionRectangleStyle, false);
                        }
                    }
                }
                manager.Invalidate.Invoke();
            }
        }

        /// <summary>
        /// Handles a left release. It reconciles a moved device's zone with building sections,
        /// drops shown zones that now lie outside their section after a wall click or a vertex
        /// drag, applies a pending rectangle selection and resets the drag state.
        /// </summary>
        public void LeftUp(InputArgs args)
        {
            /// УДАЛЕНИЕ ЗОН ПРИБОРОВ ///

            // если был сдвинут прибор
            if (manager.CurrentPage?.SelectedObject is DeviceObject)
            {
                // Buildings live on layer 1, and each is checked on its own for the dropped
                // device.
                var buildObjs = manager.CurrentPage.ObjectsLayers[1].Objects.Where(o => o is BuildingObject);
                foreach (BuildingObject b in buildObjs)
                {
                    // `oldSection` is the section that contains the device's current position,
                    // where it was dropped. `newSection` is the section whose shown zones already
                    // include the device's zone, where the zone was before the drag. `zone` is the
                    // manager's zone whose ZoneObject is this device.
                    PathObject oldSection = b.Sections.FirstOrDefault(s => s.CheckContains((manager.CurrentPage.SelectedObject as DeviceObject).Position));
                    ZoneModel zone = manager.Zones.FirstOrDefault(z => z.ZoneObject == manager.CurrentPage.SelectedObject as DeviceObject);
                    PathObject newSection = b.Sections.FirstOrDefault(s => s.ShowedZones.Contains(zone));
                    if (zone != null)
                    {
                        if (newSection != oldSection || (newSection != null && oldSection != null))
                        {
                            //если старый участок пустой, то его надо удалить
                            if (newSection != null && newSection.ShowedZones.Where(sz => 
                                    sz.SectionId == zone.SectionId 
                                    && sz.DeviceId == zone.DeviceId
                                    && sz != zone)
                                .Count() == 0)
                                {
                                var sectionObj =  newSection.Models.FirstOrDefault(m => m.Id == zone.SectionId && m.DeviceId == zone.DeviceId);
                                newSection.Models.Remove(sectionObj);
                            }


                            // если зона стала не в участке, делаем зону без воды(если было здание)
                            if (oldSection == null)
                            {
                                // Dropped outside every section: the zone leaves its former
                                // section and is placed on layer 2 as a standalone object.
                                if (zone != null && newSection != null)
                                {
                                    newSection.ShowedZones.Remove(zone);
                                    manager.CurrentPage.ObjectsLayers[2].Objects.Add(zone.ZoneObject);
                                }
                            }
                            else
                            // если зона осталась на участке
                            {
                                // Dropped inside a section: the section model with matching ids is
                                // looked up in the manager's list and attached to the target
                                // section if it is missing there. The zone is then moved into the
                                // target's shown zones, marked pasted, and the section is
                                // recolored for that model.
                                SectionModel zoneSectionModel = manager.Sections.FirstOrDefault(s => s.Id == zone.SectionId && s.DeviceId == zone.DeviceId);
                                //делаем зону с водой
                                if (zoneSectionModel != null)
                                {
                                    if (!oldSection.Models.Contains(zoneSectionModel))
                                    {
                                        //добавляем модель в модели старой секции
                                        oldSection.Models.Add(zoneSectionModel);
                                    }

                                    //удаляем зону из прошлой секции
                                    if (newSection != null)
                                    {
                                        newSection.ShowedZones.Remove(zone);
                                    }
                                    else
                                    {
                                        // With no former section, the zone sat on layer 2, so it
                                        // is taken off the canvas before it is added to the
                                        // section.
                                        manager.CurrentPage.ObjectsLayers[2].Objects.Remove(zone.ZoneObject);
                                    }

                                    //добавляем в показанные секцией зоны зону
                                    oldSection.ShowedZones.Add(zone);
                                    zone.Pasted = true;
                                    oldSection.ColorChanged(zoneSectionModel);

                                }
                                else
                                {
                                    //удаляем зону из прошлой секции
                                    zone.Pasted = false;
                                    if (zone != null)
                                    {
                                        if (newSection != null)
                                        {
                                            newSection.ShowedZones.Remove(zone);
                                        }
                                        else
                                        {
                                            //или с холста, если старая секция null
                                            manager.CurrentPage.ObjectsLayers[2].Objects.Remove(zone.ZoneObject);
                                        }
                                        zone.ZoneObject = null;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// ВЫДЕЛЕНИЕ ///

            // если был клик на стену - выделяем ее и сносим выделения зон
            if (manager.CurrentPage?.SelectedObject is WallObject)
            {
                // Finds the building on layer 1 that owns the selected wall.
                var o = manager.CurrentPage.ObjectsLayers[1].Objects.FirstOrDefault(b => b is BuildingObject && (b as BuildingObject).Walls.Contains(manager.CurrentPage.SelectedObject));
                if (o != null)
                {
                    foreach (var section in (o as BuildingObject).Sections)
                    {
                        //убираем показ зон участка
                        foreach (var zone in section.ShowedZones.Where(z => !section.CheckContains(z.ZoneObject.Position)))
                        {
                            zone.Pasted = false;
                        }
                        section.ShowedZones.RemoveAll(z => z.Pasted == false);
                    }
                }
            }

            // если была перетащена точка - выделяем зоны на участке, к которым они переходят
            if (movablePoint != null)
            {
                // After a vertex drag, the building owning that vertex is rechecked, since
                // reshaping may have moved zones out of their sections.
                var buildObj = manager.CurrentPage.ObjectsLayers[1].Objects.FirstOrDefault(o => o is BuildingObject && (o as BuildingObject).Vertices.Contains(movablePoint));
                if (buildObj != null)
                {
                    foreach (var section in (buildObj as BuildingObject).Sections)
                    {
                        //убираем показ зон участка
                        foreach (var zone in section.ShowedZones.Where(z => !section.CheckContains(z.ZoneObject.Position)))
                        {
                            zone.Pasted = false;
                            // As with the device drop, the section model is dropped when no other
                            // zone with the same ids remains in the section.
                            if (section.ShowedZones.Where(sz => sz.SectionId == zone.SectionId && sz.DeviceId == zone.DeviceId && sz != zone).Count() == 0)
                            {
                                var sectionObj = section.Models.FirstOrDefault(m => m.Id == zone.SectionId && m.DeviceId == zone.DeviceId);
                                section.Models.Remove(sectionObj);
                            }
                        }
                        section.ShowedZones.RemoveAll(z => z.Pasted == false);
                    }
                }
            }

            // если был выделен прямоугольником, выделить все попавшие в него объекты
            if (selectionStarted)
            {
                if (manager.CurrentPage?.SelectionRectangle != null)
                {
                    // Selects every object from the press's hit list whose points all lie inside
                    // the rectangle. An object with no points passes All vacuously and is selected
                    // too.
                    var selectedObjects = objects.Where(o => o.GetPoints().All(p => manager.CurrentPage.SelectionRectangle.CheckContains(p)));

                    if (selectedObjects != null && selectedObjects.Count() > 0)
                    {
                        // When nothing falls inside, SelectedObjects stays as LeftDown cleared it.
                        manager.CurrentPage.SelectedObjects = new ObservableCollection<IObject>(selectedObjects);
                    }
                    manager.CurrentPage.SelectionRectangle = null;

                }
                selectionStarted = false;
            }

            beginBuild = false;
            // Ends the gesture so the next Move neither drags nor moves a vertex.
            objectCaptured = false;
            movablePoint = null;

            manager.Invalidate.Invoke();
        }


        public void MiddleDown(InputArgs args)
        {

        }

        public void MiddleUp(InputArgs args)
        {

        }

        /// <summary>
        /// Handles cursor movement. It resizes the selection rectangle if one is active. Otherwise
        /// it updates the hover highlight, drags the captured object or vertex, and in
        /// adding-segments mode tracks the path edge nearest the cursor.
        /// </summary>
        public void Move(InputArgs args)
        {
            IObject objectUnderCursor = null;
            if (manager.CurrentPage != null)
            {
                if (selectionStarted)
                {
                    if (manager.CurrentPage.SelectionRectangle != null)
                    {
                        var (x, y) = (args.X, args.Y);

                        // Only the bottom-right corner follows the raw cursor. The corner set at
                        // the press stays fixed.
                        manager.CurrentPage.SelectionRectangle.BottomRight.X = x;
                        manager.CurrentPage.SelectionRectangle.BottomRight.Y = y;
                    }
                    else
                    {
                        // The rectangle was cleared elsewhere, so area-selection mode ends.
                        selectionStarted = false;
                    }
                }
                else
                {
                    // выбор объекта под курсором
                    foreach (var o in manager.CurrentPage.ObjectsLayers[1].Objects) // объекты на первом слое (участок, сооружение, склад, ТП)
                    {
                        if (o is BuildingObject) // если сооружение
                        {
                            foreach (PathObject section in (o as BuildingObject).Sections) // среди зон участков сооружения
                            {
                                if (section.CheckContains(new PointObject(args.X, args.Y)))
                                {
                                    objectUnderCursor = section;
                                }
                            }
                            // Skips the building's own containment test, so a building is never
                            // highlighted as a whole.
                            continue; //чтобы не проверялось условие про зоны участка самого сооружения
                        }
                        if (o.CheckContains(new PointObject(args.X, args.Y)))
                        {
                            objectUnderCursor = o;
                        }
                    }

                    // подсвечиваем выбранный объект
                    if (highlitedObject != null && objectUnderCursor != highlitedObject) // если уже подсвечивался объект, но не тот, который под курсором
                    {
                        // The old highlight is switched off before a new one is set, so this tool
                        // leaves at most one object highlighted.
                        highlitedObject.Highlite(false);
                    }
                    if (highlitedObject != objectUnderCursor)
                    {
                        highlitedObject = objectUnderCursor;
                        if (highlitedObject != null)
                        {
                            highlitedObject.Highlite(true);
                        }
                    }

                    // Перетаскивание объекта
                    if (manager.CurrentPage.SelectedObject != null)
                    {
                        if (objectCaptured || movablePoint != null)
                        {
                            double x = args.X;
                            double y = args.Y;

                            // Snapping applies to everything except devices and text, which
                            // matches the reference point set in LeftDown.
                            if (manager.CurrentPage.SelectedObject.Type != ObjectTypesEnum.Device
                                && manager.CurrentPage.SelectedObject.Type != ObjectTypesEnum.Text)
                            {
                                (x, y) = manager.Snap(args); ;
                            }

                            double deltaX = x - lastCapturedPoint.X;
                            double deltaY = y - lastCapturedPoint.Y;

                            if (movablePoint != null)
                                movablePoint.Move(deltaX, deltaY);

                            // The grid is never dragged. Wall units ignore the delta and are
                            // instead re-attached to whatever wall SnapToWall finds under the
                            // cursor.
                            if (objectCaptured && manager.CurrentPage.SelectedObject != manager.CurrentPage.Grid)
                            {
                                if(manager.CurrentPage.SelectedObject is IWallUnit)
                                {
                                    IWallUnit element = manager.CurrentPage.SelectedObject as IWallUnit;
                                    // Marks the unit as not pasted while it is being dragged.
                                    element.Pasted = false;

                                    var (wallObj, wallPoint) = manager.SnapToWall(args);

                                    //положение двери/ворот относительно стены: слева или справа
                                    if((element as IObject).Type == ObjectTypesEnum.Door && wallObj != null )
                                    {
                                        PointObject cursor = new PointObject(args.X, args.Y);
                                        // The sign of the 2D cross product of the wall direction
                                        // and the cursor offset tells which side of the wall the
                                        // cursor is on. For a wall from (0,0) to (10,0), a cursor
                                        // at (5,3) gives 10*3 - 0*5 = 30, so RightSide is true. A
                                        // cursor at (5,-3) gives -30, so it is false. A cursor on
                                        // the wall line gives 0, which counts as the right side.
                                        var z = Math.Sign(((wallObj.EndPoint.X - wallObj.StartPoint.X) * (cursor.Y - wallObj.StartPoint.Y)
                                         - (wallObj.EndPoint.Y - wallObj.StartPoint.Y) * (cursor.X - wallObj.StartPoint.X)));

                                        (element as DoorObject).RightSide = z < 0 ? false : true;
                                    }

                                    if (wallObj != null)
                                    {
                                        // When the unit moves to another wall, it is first removed
                                        // from the old wall's children, so it is listed under only
                                        // one wall.
                                        if(element.Parent != wallObj)
                                        {
                                            //убираем родителя
                                            if (element.Parent != null)
                                            {
                                                element.Parent.Children.Remove(element);
                                            }

                                            element.Parent = wallObj;

                                            if (wallPoint != null)
                                            {
                                                if (!double.IsNaN(wallPoint.X) || !double.IsNaN(wallPoint.Y))
                                                {
                                                    wallObj.Children.Add(element);
                                                    manager.CurrentPage.SelectedObject = element as IObject;
                                                }
                                            }

                                            wall = wallObj;
                                        }

                                        // выставляем позицию на стене для передвигаемого левого нижнего угла элемента
                                        if (wallPoint != null)
                                        {
                                            if (!double.IsNaN(wallPoint.X) || !double.IsNaN(wallPoint.Y))
                                                element.PositionOnWall = Math.Sqrt(Math.Pow(wallObj.EndPoint.X - wallPoint.X, 2) + Math.Pow(wallObj.EndPoint.Y - wallPoint.Y, 2)) / wallObj.Length;
                                        }
                                    }
                                    else if(element.Parent != null)
                                    {
                                        // With no wall under the cursor, the unit is detached from
                                        // its former wall.
                                        element.Parent.Children.Remove(element);
                                        element.Parent = null;
                                    }
                                }
                                else
                                {
                                    manager.CurrentPage.SelectedObject.Move(deltaX, deltaY);
                                }
                            }
                            // Resetting the reference after every move keeps the deltas
                            // incremental, so the drag does not add up twice.
                            lastCapturedPoint = new PointObject(x, y);
                        }
                    }

                    //ДОБАВЛЕНИЕ НОВОГО ОТРЕЗКА ДЛЯ КОНТУРА//
                    if (manager.CurrentPage.SelectedObject != null &&
                        manager.CurrentPage.SelectedObject is PathObject &&
                        (manager.CurrentPage.SelectedObject as PathObject).addingSegmentsMode)
                    {
                        // Maximum cursor distance from an edge at which the preview point is
                        // shown.
                        int epsilon = 30;
                        double? minDistance = null;
                        PathObject pathObj = manager.CurrentPage.SelectedObject as PathObject;
                        PointObject perpPoint = null;
                        var arr = pathObj.GetPoints().ToArray();
                        // Checks every edge, including the closing edge from the last point back
                        // to the first.
                        for (int i = 0; i < arr.Count(); i++)
                        {
                            PointObject pt1;
                            PointObject pt2;
                            if (i != arr.Count() - 1)
                            {
                                pt1 = arr[i];
                                pt2 = arr[i + 1];
                            }
                            else
                            {
                                pt1 = arr[i];
                                pt2 = arr[0];
                            }

                            // Gets the point that PerpendicularLine returns for the cursor and
                            // this edge, passing through the page's draw-by-grid flag.
                            var perpendicular_point = manager.Painter.PerpendicularLine(pt1, pt2, new PointObject(args.X, args.Y), manager.CurrentPage.Grid.DrawByGrid);

                            //понять лежит ли на отрезке и получить расстояние от точки до прямой
                            if ((perpendicular_point.X >= pt1.X && perpendicular_point.X <= pt2.X
                               || perpendicular_point.X <= pt1.X && perpendicular_point.X >= pt2.X)
                               && (perpendicular_point.Y >= pt1.Y && perpendicular_point.Y <= pt2.Y
                               || perpendicular_point.Y <= pt1.Y && perpendicular_point.Y >= pt2.Y))
                            {

                                // The edge with the smallest cursor distance wins, and its
                                // endpoints are kept for LeftDown's insertion.
                                Vector v = new Vector(perpendicular_point.X - args.X, perpendicular_point.Y - args.Y);
                                if (minDistance == null)
                                {
                                    minDistance = v.Length;
                                    perpPoint = perpendicular_point;
                                    pathPoint1 = pt1;
                                    pathPoint2 = pt2;
                                }
                                else if (minDistance > v.Length)
                                {
                                    minDistance = v.Length;
                                    perpPoint = perpendicular_point;
                                    pathPoint1 = pt1;
                                    pathPoint2 = pt2;
                                }
                            }
                        }

                        //отрезок "указатель" между курсором и предложенной точкой для координаты отрезка
                        if (minDistance < epsilon && perpPoint != null)
                        {
                            // The preview point is added to layer 2 once and then moved in place
                            // on later moves.
                            if (pointer == null)
                            {
                                pointer = new PointObject(perpPoint.X, perpPoint.Y);
                                manager.CurrentPage.ObjectsLayers[2].Objects.Add(pointer);
                            }
                            else
                            {
                                pointer.X = perpPoint.X;
                                pointer.Y = perpPoint.Y;
                            }
                        }
                        else
                        {
                            //Удаляем указатель
                            if (pointer != null)
                            {
                                if (manager.CurrentPage.ObjectsLayers[2].Objects.Contains(pointer))
                                {
                                    manager.CurrentPage.ObjectsLayers[2].Objects.Remove(pointer);
                                    pointer = null;
                                }
                            }
                        }

                    }
                }
            }
            manager.Invalidate.Invoke();
        }
        /// <summary>
        /// Clears the single selection. CurrentPage is used without a null check, so this must run
        /// only while a page is open.
        /// </summary>
        public void Reset()
        {
            manager.CurrentPage.SelectedObject = null;
        }

        /// <summary>
        /// A right press drops the single selection, but the multi-selection is kept.
        /// </summary>
        public void RightDown(InputArgs args)
        {
            if (manager.CurrentPage != null)
                manager.CurrentPage.SelectedObject = null;
            manager.Invalidate.Invoke();
        }

        public void RightUp(InputArgs args)
        {

        }

        /// <summary>
        /// Deletes the selected object from the page. First it cleans up what refers to it: shown
        /// zones and section models in every building, wall children and walls. Then it removes the
        /// object from its layer. When the selected object is a building or a device, their zones
        /// and models are unpasted as well.
        /// </summary>
        public void RemoveSelectedObject()
        {


            if (manager.CurrentPage != null)
            {
                if (manager.CurrentPage.SelectedObject == null)
                {
                    return;
                }

                //если удаляем подложку, то в список на удаление добавляем её урл, чтобы при сохранении удалить файл
                if(manager.CurrentPage.SelectedObject == manager.CurrentPage.Substrate)
                {
                    if(manager.CurrentPage.Substrate.Url != null)
                    {
                        // The substrate's URL is queued in the manager's deletion list before the
                        // substrate is detached from the page.
                        manager.substratesToDel.Add(manager.CurrentPage.Substrate.Url);
                    }
                    manager.CurrentPage.Substrate = null;
                }


                // Every layer is scanned, both for buildings that may refer to the object and for
                // the layer that actually holds it.
                foreach (ObjectsLayer o in manager.CurrentPage.ObjectsLayers)
                {
                    var buildingObjs = o.Objects.Where(obj => obj is BuildingObject);

                    //если удаляем элемент принадлежащий зданию - удаляем секции
                    if (buildingObjs != null && buildingObjs.Count() > 0)
                    {
                        foreach (BuildingObject b in buildingObjs)
                        {
                            foreach (PathObject section in b.Sections)
                            {
                                //удаляем только из секции на которой клик
                                var zone = section.ShowedZones.FirstOrDefault(z => z.ZoneObject == manager.CurrentPage.SelectedObject);
                                // A zone shown for the deleted object is unpasted and removed. Its
                                // section model goes too when no zone with the same ids is left in
                                // that section.
                                if (zone != null)
                                {
                                    zone.Pasted = false;

                                    section.ShowedZones.Remove(zone);
                                    //если в участке не осталось больше такого же прибора
                                    if (section.ShowedZones.Where(sz => sz.SectionId == zone.SectionId && sz.DeviceId == zone.DeviceId).Count() == 0)
                                    {
                                        var sectionModel = section.Models.FirstOrDefault(m => m.Id == zone.SectionId && m.DeviceId == zone.DeviceId);
                                        section.Models.Remove(sectionModel);
                                    }
                                }
                            }

                            //если элемент это стена/дверь/ворота корпуса - убираем ее из списка стен
                            foreach (WallObject w in b.Walls)
                            {
                                // A deleted door or opening is removed from the children of
                                // whichever wall holds it.
                                if (w.Children.Contains(manager.CurrentPage.SelectedObject as IWallUnit))
                                {
                                    w.Children.Remove(manager.CurrentPage.SelectedObject as IWallUnit);
                                }
                            }
                            if (b.Walls.Contains(manager.CurrentPage.SelectedObject))
                            {
                                // A deleted wall is removed through the building's own DeleteWall.
                                b.DeleteWall(manager.CurrentPage.SelectedObject as WallObject);
                            }
                        }
                    }

                    if (o.Objects.Contains(manager.CurrentPage.SelectedObject))
                    {
                        //если удаляется здание
                        {
                            if (manager.CurrentPage.SelectedObject is BuildingObject)
                            {
                                foreach (PathObject section in (manager.CurrentPage.SelectedObject as BuildingObject).Sections)
                                {
                                    //убираем из списка секций зоны с водой (удаляем секции)
                                    if (section.Models != null && section.Models.Count > 0)
                                    {
                                        foreach (var zone in section.ShowedZones)
                                        {
                                            zone.Pasted = false;
                                        }
                                        // Removes models from the end backward, so each RemoveAt
                                        // leaves the indices still to be visited unchanged.
                                        for (int i = section.Models.Count - 1; i >= 0; i--)
                                        {
                                            section.Models.RemoveAt(i);
                                        }
                                    }
                                }
                            }
                            //если удаляется прибор с зоной
                            if (manager.CurrentPage.SelectedObject is DeviceObject)
                            {
                                (manager.CurrentPage.SelectedObject as DeviceObject).Model.Pasted = false;
                            }
                        }

                        o.Objects.Remove(manager.CurrentPage.SelectedObject);
                    }
                }
                // Nothing stays selected after a removal.
                manager.CurrentPage.SelectedObject = null;
            }

            manager.Invalidate.Invoke();
        }


        /// <summary>
        /// Runs when the tool is chosen. It appends the substrate and then every layer's objects to
        /// AllObjects, in that order, without clearing what is already there.
        /// </summary>
        public void OnSelectTool()
        {
            if (manager.CurrentPage != null)
            {
                if (manager.CurrentPage.Substrate != null)
                {
                    AllObjects.Add(manager.CurrentPage.Substrate);
                }

                foreach (ObjectsLayer o in manager.CurrentPage.ObjectsLayers)
                {
                    AllObjects.AddRange(o.Objects);
                }
            }
        }

        /// <summary>
        /// Replaces the multi-selection with every device on layer 2. CurrentPage must be set
        /// before this is called.
        /// </summary>
        public void SelectAllDevices()
        {
            var devices = manager.CurrentPage.ObjectsLayers[2].Objects.Where(o => o is DeviceObject);

            manager.CurrentPage.SelectedObjects = new ObservableCollection<IObject>(devices);

            manager.Invalidate?.Invoke();
        }
    }
}
