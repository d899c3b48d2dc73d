/*
 * Holds the state of a scheme editor, which is a set of pages of drawn objects linked to live
 * section and zone models, and routes pointer input to the selected tool. LoadFromSvg splits saved
 * SVG text into pages. It rebuilds each object, swaps the stored section and zone references for
 * the instances in Sections and Zones, and files each object into a page layer by type. A
 * repeating timer flips the blink flag of every section and placed zone in an alarm-like state and
 * then calls Invalidate. The snap helpers, focus lookup and page add, delete and reset methods all
 * use CurrentPage and Pages, so a page must exist before the grid-based calls run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using SchemeManager.Models.Args;
using SchemeManager.Models.InfoModels;
using SchemeManager.Models.StyleModels;
using SchemeManager.Models.Tools;
using SchemeManager.Services;
using SchemeManager.Controls.Objects;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using System.Timers;

namespace SchemeManager
{
    /// <summary>
    /// Shared hub that every tool, the Painter and the Refresher receive in their constructors,
    /// giving them one place for pages, models and input routing.
    /// </summary>
    public class Manager : ModelBase
    {
        /// <summary>
        /// Backing field for CurrentTool; it is null until a tool is assigned.
        /// </summary>
        private ITool currentTool;

        public event ObjectToManageChangedHandler OnObjectToManageChanged;
        public delegate void ObjectToManageChangedHandler();

        public event SvgLoadedHandler OnSvgLoaded;
        public delegate void SvgLoadedHandler();

        public event SvgLoadingErrorHandler OnSvgLoadingError;
        public delegate void SvgLoadingErrorHandler();

        public event AlarmDetectedHandler OnAlarmDetected;
        public delegate void AlarmDetectedHandler(PointObject pointToFocus);

        public ObjectsCreator ObjectsCreator { get; set; }
        public Painter Painter { get; set; }
        /// <summary>
        /// Switching tools resets the outgoing tool before storing the new one, then calls
        /// OnSelectTool on it. While CanSelectedObjects is false, assignments are silently dropped
        /// and the old tool stays active.
        /// </summary>
        public ITool CurrentTool
        {
            get => currentTool;
            set
            {
                if (CanSelectedObjects)
                {
                    if (currentTool != null)
                    {
                        currentTool.Reset();
                    }
                    Set(ref currentTool, value);
                    if (currentTool != null)
                    {
                        CurrentTool.OnSelectTool();
                    }
                }
            }
        }
        public ObservableCollection<ITool> Tools { get; set; }

        public ObservableCollection<PagePresenter> Pages { get; set; }
        /// <summary>
        /// CurrentPage is null after construction until LoadFromSvg finds a page or AddPage runs,
        /// and DeletePage sets it back to null when the last page goes.
        /// </summary>
        public PagePresenter CurrentPage { get; set; }
        private IObject objectToManage;
        /// <summary>
        /// Redraw callback supplied from outside; the blink timer calls it after each toggle.
        /// </summary>
        public Action Invalidate { get; set; }

        public Refresher Refresher { get; set; }
        public List<SectionModel> Sections { get; set; }
        /// <summary>
        /// Flattened from every section's Zones in the constructor, so zones added to a section
        /// afterwards are not in this list.
        /// </summary>
        public List<ZoneModel> Zones { get; set; }

        /// <summary>
        /// OnObjectToManageChanged fires on every assignment, after Set has stored the value,
        /// including when the same object is assigned again.
        /// </summary>
        public IObject ObjectToManage
        {
            get => objectToManage;
            set
            {
                Set(ref objectToManage, value);
                OnObjectToManageChanged?.Invoke();
            }
        }
        /// <summary>
        /// One StyleBase instance is assigned to every device object during loading, so changing
        /// its properties changes all of them together.
        /// </summary>
        public StyleBase deviceDefaultStyle;

        /// <summary>
        /// Rebuilt on each LoadFromSvg call and filled with the substrate images found, so each
        /// load replaces the previous list.
        /// </summary>
        public List<ImageObject> substratesToLoad;
        public List<string> substratesToDel;

        #region Add new tool here
        /// <summary>
        /// Each input handler forwards to the current tool and does nothing while no tool is
        /// selected.
        /// </summary>
        public void LeftDown(InputArgs args)
        {
            CurrentTool?.LeftDown(args);
        }
        public void RightDown(InputArgs args)
        {
            CurrentTool?.RightDown(args);
        }
        public void MiddleDown(InputArgs args)
        {
            CurrentTool?.MiddleDown(args);
        }
        public void LeftUp(InputArgs args)
        {
            CurrentTool?.LeftUp(args);
        }
        public void RightUp(InputArgs args)
        {
            CurrentTool?.RightUp(args);
        }
        public void MiddleUp(InputArgs args)
        {
            CurrentTool?.MiddleUp(args);
        }
        public void Move(InputArgs args)
        {
            CurrentTool?.Move(args);
        }

        public bool IsLeftDownAvalable()
        {
            return true;
        }
        public bool IsRightDownAvalable()
        {
            return true;
        }
        public bool IsMiddleDownAvalable()
        {
            return true;
        }

        public string Name { get; set; }

        #endregion

        /// <summary>
        /// Gate checked by the CurrentTool setter; false freezes tool selection.
        /// </summary>
        public bool CanSelectedObjects { get; set; } = true;

        public bool zoomOptimized;

        public System.Timers.Timer blinkTimer;

        /// <summary>
        /// Sections must be non-null, because the constructor copies each section's zones into
        /// Zones right away. The back-reference on Painter and the Refresher built from this are
        /// set before CreateTools, so tools constructed there can use both.
        /// </summary>
        public Manager(List<SectionModel> sections)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread every 900 ms while it is
            // enabled. Enabling it here starts blinking as soon as the manager exists.
            blinkTimer = new System.Timers.Timer(900);
            blinkTimer.AutoReset = true;
            blinkTimer.Enabled = true;
            blinkTimer.Elapsed += BlinkTimer_Elapsed;
            Sections = sections;
            Zones = new List<ZoneModel>();
            substratesToDel = new List<string>();
            deviceDefaultStyle = new StyleBase() { Fill = ArgbColorModel.FromUInt32(0xCCFFFFFF), Stroke = ArgbColorModel.FromUInt32(0xFF000000), Thickness = 0.2 };
            foreach (var section in Sections)
            {
                Zones.AddRange(section.Zones);
            }
            ObjectsCreator = new ObjectsCreator();
            Painter = new Painter();
            Painter.Manager = this;
            Refresher = new Refresher(this);
            CreateTools();
            Pages = new ObservableCollection<PagePresenter>();
        }

        /// <summary>
        /// Each tick flips blink only for items in Alarm, Sabotage, Fault or Attention. The code
        /// alternates StateColorString between a fixed highlight string and the colour stored in
        /// colorCache, so an alarmed item switches colour every 900 ms.
        /// </summary>
        private void BlinkTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            
            foreach (var section in Sections)
            {
                // Sections keep their blink flag on the model itself, while zones keep it on their
                // ZoneObject.
                if (section.State == States.Alarm || section.State == States.Sabotage|| section.State == States.Fault || section.State == States.Attention)
                {
                    section.blink = !section.blink;
                    if (section.blink == true)
                    {
                        
                        section.StateColorString = "#55FFFFFF";
                        
                    }
                    else
                    {
                        
                        section.StateColorString = section.colorCache;
                        
                    }

                }
                
            }

            foreach (var zone in Zones)
            {
                // Only zones that loading linked to a drawn device have a ZoneObject, so zones
                // that are not placed on any page are skipped.
                if (zone.ZoneObject != null)
                {
                    if (zone.State == States.Alarm || zone.State == States.Sabotage || zone.State == States.Fault || zone.State == States.Attention)
                    {
                        zone.ZoneObject.blink = !zone.ZoneObject.blink;
                        if (zone.ZoneObject.blink == true)
                        {
                            
                            zone.StateColorString = "#FFFFFFFF";
                           
                        }
                        else
                        {
                            zone.StateColorString = zone.ZoneObject.colorCache;
                        }
                    }
                }
            }
            // Redraw once after both loops, not once for each item.
            Invalidate?.Invoke();
        }
        /// <summary>
        /// Builds the ten tools in a fixed order; that order is the order of the Tools collection.
        /// Each tool receives this manager.
        /// </summary>
        private void CreateTools()
        {
            Tools = new ObservableCollection<ITool>();
            Tools.Add(new RectangleTool(this));
            Tools.Add(new WallTool(this));
            Tools.Add(new RoomTool(this));
            Tools.Add(new PathTool(this));
            Tools.Add(new SelectTool(this));
            Tools.Add(new DeviceTool(this));
            Tools.Add(new WallUnitTool(this));
            Tools.Add(new BuildingTool(this));
            Tools.Add(new ManageTool(this));
            Tools.Add(new TextTool(this));
        }

        /// <summary>
        /// Concatenates the SVG text of every page in Pages order, and passes each page's position
        /// in Pages to ToSvgString.
        /// </summary>
        public string ConvertToSvg()
        {
            string groupsSvg = "0";

            for (int i = 0; i < Pages.Count; i++)
            {
                var page = Pages[i];

                groupsSvg += page.ToSvgString(i);
            }

            return groupsSvg;
        }

        /// <summary>
        /// Expects Pages to be empty on entry, because the second loop pairs Pages[i] with
        /// pagesArray[i]. Any exception raised during parsing is caught and reported through
        /// OnSvgLoadingError. Pages added before the failure stay in Pages, and OnSvgLoaded is
        /// raised afterwards whether or not an error occurred.
        /// </summary>
        public void LoadFromSvg(string svg)
        {
            substratesToLoad = new List<ImageObject>();
            try
            {
                // Matches each page group's opening tag. Group 1 captures the numeric page id and
                // group 2 captures the name attribute.
                Regex PagesRX = new Regex("<g id=\"page_(\\d+)\" class=\"page\" name=\"((\\s?|\\S?)*)\">");

                var pagesMatches = PagesRX.Matches(svg);

                var pagesArray = new string[pagesMatches.Count];

                for (int i = 0; i < pagesMatches.Count; i++)
                {
                    // A page's text runs from its own opening tag to the next page's tag, or to
                    // the end of the SVG for the last page. Tags at indexes 0 and 120 in a
                    // 300-character string give slices of 120 and 180 characters.
                    var pageString = svg.Substring(pagesMatches[i].Index, i == pagesMatches.Count - 1 ? svg.Length - pagesMatches[i].Index : pagesMatches[i + 1].Index - pagesMatches[i].Index);

                    int id = i;

                    // TryParse always writes id, so the earlier value i is not kept; if parsing
                    // fails, for example on digits beyond the int range, id becomes 0.
                    int.TryParse(pagesMatches[i].Groups[1].Value, out id);

                    var name = pagesMatches[i].Groups[2].Value ?? "";

                    var page = new PagePresenter(Painter, Refresher) { Id = id, Name = name };

                    Pages.Add(page);

                    // The opening tag is removed first, then the last four characters, the length
                    // of a closing </g>, leaving only the inner objects.
                    pagesArray[i] = pageString.Remove(0, pagesMatches[i].Length);
                    pagesArray[i] = pagesArray[i].Remove(pagesArray[i].Length - 4, 4);

                }

                // The first loaded page becomes current; if no page tag matched, CurrentPage keeps
                // its previous value.
                if (Pages.Count > 0)
                {
                    CurrentPage = Pages.First();
                }
                for (int i = 0; i < pagesArray.Length; i++)
                {
                    var objects = SvgOpener.GetGroups(pagesArray[i]);

                    foreach (var item in objects)
                    {
                        var obj = item.ToObject();
                        // A substrate image is not put in any layer. It becomes the page's
                        // Substrate and is queued in substratesToLoad, and an image without a Url
                        // falls through the other checks and is dropped. Objects that match none
                        // of the branches below are also discarded.
                        if (obj is ImageObject && (obj as ImageObject).IsSubstrate && (obj as ImageObject).Url != null)
                        {
                            Pages[i].Substrate = obj as ImageObject;
                            substratesToLoad.Add(obj as ImageObject);
                        }
                        else if (obj is BuildingObject)
                        {
                            // Sections with no stored models are left unchanged and get no manager
                            // reference.
                            foreach (var secObj in (obj as BuildingObject).Sections)
                            {
                                if (secObj.Models.Count > 0)
                                {
                                    secObj.manager = this;
                                    var secModels = new List<SectionModel>();

                                    // Stored section models are replaced by the live SectionModel
                                    // instances with the same Id and DeviceId, so state updates
                                    // reach the drawing; stored models with no match are dropped.
                                    foreach (var model in secObj.Models)
                                    {
                                        var secModel = Sections.FirstOrDefault(s => s.Id == model.Id && s.DeviceId == model.DeviceId);
                                        if (secModel != null)
                                        {
                                            secModels.Add(secModel);
                                        }
                                    }
                                    
                                    secObj.Models.Clear();

                                    foreach (var model in secModels)
                                    {

                                        secObj.Models.Add(model);
                                    }
                                    // ShowedZones is rebuilt from live ZoneModels, and zones with
                                    // no matching Id and DeviceId are left out.
                                    var zones = new List<ZoneModel>();
                                    foreach (var zone in secObj.ShowedZones)
                                    {
                                       
                                        var zoneModel = Zones.FirstOrDefault(z => z.Id == zone.Id && z.DeviceId == zone.DeviceId);
                                        if (zoneModel != null)
                                        {
                                            zoneModel.ZoneObject = zone.ZoneObject;
                                            var geometry = ObjectsCreator.CreatePathGeometry(new ObservableCollection<IPathFigure>(), Avalonia.Media.FillRule.EvenOdd);

                                            var geometryContext = ObjectsCreator.CreateGeometryContext(geometry);
                                           
                                            // A stored size of 0 is raised to 1 so the device
                                            // outline built below is not collapsed.
                                            if (zoneModel.ZoneObject.Size == 0)
                                            {
                                                zoneModel.ZoneObject.Size = 1;
                                            }
                                               
                                            // Device outline is drawn from an origin offset by 7.5
                                            // per size unit: position (100, 50) with size 2 starts
                                            // at (85, 35).
                                            PathConsts.MakeDevicePath(geometryContext, zoneModel.ZoneObject.DeviceType, zoneModel.ZoneObject.Position.X - 7.5 * zoneModel.ZoneObject.Size, zoneModel.ZoneObject.Position.Y - 7.5 * zoneModel.ZoneObject.Size, zoneModel.ZoneObject.Size);

                                            zoneModel.ZoneObject.Path = ObjectsCreator.CreatePathObject(deviceDefaultStyle, geometry, true, true);
                                            zone.ZoneObject.Style = deviceDefaultStyle;
                                            zone.ZoneObject.manager = this;
                                            zoneModel.ZoneObject.NameLabel.FontSize = 12;
                                            zoneModel.ZoneObject.NameLabel.SizeByDisplay = true;
                                            // Pasted marks the zone as placed on a scheme;
                                            // DeletePage clears it again.
                                            zoneModel.Pasted = true;
                                            zone.ZoneObject.Model = zoneModel;
                                            zones.Add(zoneModel);
                                        }
                                    }
                                    // FindActive runs after Models and ShowedZones hold the live
                                    // instances.
                                    secObj.ShowedZones = zones;
                                    secObj.FindActive();
                                }
                            }
                            // Layer 1 holds buildings, layer 0 holds standalone section paths, and
                            // layer 2 holds devices and text.
                            Pages[i].ObjectsLayers[1].Objects.Add(obj);
                        }
                        else if (obj is PathObject && (obj as PathObject).Type == ObjectTypesEnum.Section)
                        {
                            (obj as PathObject).DefaultColor = ArgbColorModel.FromUInt32(0x7070FFFF);
                            // Same model swap as for building sections, applied to a section drawn
                            // as a plain path.
                            if ((obj as PathObject).Models.Count > 0)
                            {
                                (obj as PathObject).manager = this;
                                var secModels = new List<SectionModel>();

                                foreach (var model in (obj as PathObject).Models)
                                {
                                    var secModel = Sections.FirstOrDefault(s => s.Id == model.Id && s.DeviceId == model.DeviceId);
                                    if (secModel != null)
                                    {
                                        secModels.Add(secModel);
                                    }
                                }

                                (obj as PathObject).Models.Clear();

                                foreach (var model in secModels)
                                {

                                    (obj as PathObject).Models.Add(model);
                                }

                                (obj as PathObject).FindActive();
                            }
                            Pages[i].ObjectsLayers[0].Objects.Add(obj);
                        }
                        else if (obj is DeviceObject)
                        {
                            (obj as DeviceObject).NameLabel.FontSize = 12;
                            (obj as DeviceObject).NameLabel.SizeByDisplay = true;
                            // A device is linked to the zone with the same Id and DeviceId.
                            // Without a match it keeps its stored model, has no rebuilt path and
                            // no manager, and is still added to layer 2.
                            var zoneModel = Zones.FirstOrDefault(z => z.Id == (obj as DeviceObject).Model.Id && z.DeviceId == (obj as DeviceObject).Model.DeviceId);

                            if (zoneModel != null)
                            {
                                zoneModel.ZoneObject = (obj as DeviceObject);
                                var geometry = ObjectsCreator.CreatePathGeometry(new ObservableCollection<IPathFigure>(), Avalonia.Media.FillRule.EvenOdd);

                                var geometryContext = ObjectsCreator.CreateGeometryContext(geometry);

                                PathConsts.MakeDevicePath(geometryContext, zoneModel.ZoneObject.DeviceType, zoneModel.ZoneObject.Position.X - 7.5 * zoneModel.ZoneObject.Size, zoneModel.ZoneObject.Position.Y - 7.5 * zoneModel.ZoneObject.Size, zoneModel.ZoneObject.Size);

                                zoneModel.ZoneObject.Path = ObjectsCreator.CreatePathObject(deviceDefaultStyle, geometry, true, true);
                                (obj as DeviceObject).Style = deviceDefaultStyle;
                                zoneModel.Pasted = true;
                                (obj as DeviceObject).manager = this;
                                (obj as DeviceObject).Model = zoneModel;
                                
                            }

                            Pages[i].ObjectsLayers[2].Objects.Add(obj);
                        }

                        else if (obj is TextObject)
                        {
                            (obj as TextObject).manager = this;
                            (obj as TextObject).UpdateSize();
                            // UpdateSize runs after manager is set, before the text joins its
                            // layer.
                            Pages[i].ObjectsLayers[2].Objects.Add(obj);
                        }
                    }
                }
                


            }
            catch (Exception)
            {
                // Errors are only signalled; no detail about the exception is passed on.
                OnSvgLoadingError?.Invoke();
            }
            // After loading, a ManageTool that is currently active is asked to refresh its object
            // list.
            if (CurrentTool is ManageTool)
            {
                (CurrentTool as ManageTool).UpdateObjectList();
            }
            if (CurrentTool is ManageTool)
            {
                (CurrentTool as ManageTool).UpdateObjectList();
            }
            OnSvgLoaded?.Invoke();
        }

        /// <summary>
        /// Finds the first page that holds the object directly in a layer or as a section of a
        /// building in a layer. It makes that page current and raises OnAlarmDetected with the mean
        /// of the object's points. If no page holds the object, nothing happens.
        /// </summary>
        public void SetObjectOnFocus(IObject objectToFocus)
        {
            var foundPage = Pages.FirstOrDefault(p => p.ObjectsLayers.Any(l => l.Objects.Contains(objectToFocus) || l.Objects.Any(o => o is BuildingObject && (o as BuildingObject).Sections.Contains(objectToFocus))));
            if (foundPage != null)
            {
                CurrentPage = foundPage;
                // Centre example: points (0,0), (10,0), (10,10) and (0,10) sum to (20,20), and
                // dividing by 4 gives (5,5). An empty point set divides 0 by 0 and yields NaN.
                var points = objectToFocus.GetPoints();
                double x = 0;
                double y = 0;
                foreach (var item in points)
                {
                    x += item.X;
                    y += item.Y;
                }
                x /= points.Count();
                y /= points.Count();

                OnAlarmDetected?.Invoke(new PointObject(x,y));
            }
        }

        #region Snap

        // x & y must be double#
        public (double nx, double ny) Snap(InputArgs args)
        {
            // Snaps only when the current page draws by grid; otherwise the raw input coordinates
            // are returned. CurrentPage must not be null.
            if (CurrentPage.Grid.DrawByGrid)
            {
                double newx = SnapAxis(args.X, Painter.CellSize);
                double newy = SnapAxis(args.Y, Painter.CellSize);
                return (newx, newy);
            }
            return (args.X, args.Y);
        }
        /// <summary>
        /// Unlike the InputArgs overload, this always snaps, whatever the page grid setting.
        /// </summary>
        public (double x, double y) Snap(double x, double y)
        {
            double newx = SnapAxis(x, Painter.CellSize);
            double newy = SnapAxis(y, Painter.CellSize);
            return (newx, newy);
        }
        /// <summary>
        /// Uses a fixed search radius of 30 and limit of 25, never snaps to the grid, and does not
        /// read CurrentPage.
        /// </summary>
        public (WallObject targetWall, PointObject targetPoint) SnapToWall(InputArgs args)
        {
            double radius = 30d;
            double limit = 25d;
            bool grid = false;
            return Painter.FindWall(new PointObject(args.X, args.Y), radius, limit, grid);
        }

        /// <summary>
        /// The grid request is honoured only when the current page draws by grid, so callers may
        /// pass true unconditionally.
        /// </summary>
        public (WallObject targetWall, PointObject targetPoint) SnapToWall(InputArgs args, double radius, double limit, bool grid = false)
        {
            if (!CurrentPage.Grid.DrawByGrid)
            {
                grid = false;
            }
            return Painter.FindWall(new PointObject(args.X, args.Y), radius, limit, grid);
        }
        public PointObject SnapToVertex(InputArgs args, double radius)
        {
            return Painter.FindVertex(new PointObject(args.X, args.Y), radius);
        }
        /// <summary>
        /// Rounds to the nearest grid line, and a remainder of exactly half a cell rounds up. With
        /// cell size 10, 17 has remainder 7 and becomes 20, 15 becomes 20, and 12 becomes 10. The
        /// result is rounded to 3 decimals to remove floating-point residue.
        /// </summary>
        public static double SnapAxis(double axis, double cellSize)
        {
            double mod = axis % cellSize;

            if (mod >= cellSize / 2)
            {
                return Math.Round(axis + cellSize - mod, 3);
            }
            else
            {
                return Math.Round(axis - mod, 3);
            }
        }
        #endregion

        /// <summary>
        /// New pages are marked new and unsaved so that page state shows they have not been stored.
        /// </summary>
        private PagePresenter CreateNewPage(string name)
        {
            var page = new PagePresenter(Painter, Refresher) { Name = name };

            page.PageState.IsNew = true;
            page.PageState.IsSaved = false;

            return page;
        }

        /// <summary>
        /// Replaces CurrentPage with an empty presenter of the same name. The new presenter is not
        /// put into Pages, and the old one stays in its slot there.
        /// </summary>
        public void ResetCurrentPage()
        {
            var name = CurrentPage.Name;
            CurrentPage = new PagePresenter(Painter, Refresher) { Name = name};
            CurrentPage.PageState.IsNew = true;
            CurrentPage.PageState.IsSaved = false;
        }

        /// <summary>
        /// The page is expected to be in Pages; IndexOf picks where the next current page comes
        /// from. Zones shown by buildings on the removed page lose their Pasted flag first.
        /// </summary>
        public void DeletePage(PagePresenter page)
        {
            foreach (var layer in page.ObjectsLayers)
            {
                var buildings = layer.Objects.Where(o => o is BuildingObject);

                foreach (BuildingObject building in buildings)
                {
                    foreach (var sec in building.Sections)
                    {
                        sec.ShowedZones.ForEach(z => { z.Pasted = false; });
                    }
                }
            }
            // Index is read before removal so the neighbour can be chosen afterwards.
            int index = Pages.IndexOf(page);
            Pages.Remove(page);

            if (Pages.Count > 0)
            {
                // Deleting the last of three pages (index 2) leaves two, and 2 > 1 selects
                // Pages[1]. Deleting index 0 selects the page that moved into slot 0.
                if (index > Pages.Count - 1)
                {
                    CurrentPage = Pages[index - 1];
                }
                else
                {
                    CurrentPage = Pages[index];
                }
            }
            else
            {
                CurrentPage = null;
            }
        }

        /// <summary>
        /// Appends an unnamed new page and makes it the current page.
        /// </summary>
        public void AddPage()
        {
            var page = CreateNewPage("");
            Pages.Add(page);
            CurrentPage = page;
        }
    }
}
