/*
 * Lets the user inspect and pick objects on the current page without editing them. Move hit-tests
 * the pointer against a cached object list: devices inside building sections come first, then
 * standalone paths and devices. It keeps Manager.ObjectToManage on the path under the pointer and
 * shows a tip listing the device or section models with their affect descriptions. RightDown
 * builds a fuller list from the live page and sets ObjectToManage from a building section or a
 * plain path. The cache is filled only by UpdateObjectList, which OnSelectTool calls, so objects
 * added afterwards stay invisible to Move until it runs again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;
using SchemeManager.Models.Args;
using SchemeManager.Models.InfoModels;
using SchemeManager.Models.StyleModels;
using System.Collections.Generic;
using System.Linq;

namespace SchemeManager.Models.Tools
{
    public class ManageTool : ITool
    {
        Manager manager;
        public string Title => "Управление";

        /// <summary>
        /// Snapshot of every object in every layer of the current page, taken by UpdateObjectList;
        /// wall children and the substrate are not included.
        /// </summary>
        List<IObject> objects = new List<IObject>();
        IObject? clickedObject;
        ContextMenu menu;

        /// <summary>
        /// Frame style for the hover tip, built once in the constructor and reused for every tip
        /// created by Move.
        /// </summary>
        private StyleBase tipFrameStyle;

        public ManageTool(Manager _manager)
        {
            manager = _manager;
            menu = new ContextMenu();
            MenuItem meth = new MenuItem();

            menu.ItemsSource = new List<MenuItem>()
            {
                meth
            };

            tipFrameStyle = new StyleBase()
            {
                Fill = ArgbColorModel.FromUInt32(4294966524),
                Stroke = ArgbColorModel.FromUInt32(4278190080),
                Thickness = 0.3,
            };
        }

        public void LeftDown(InputArgs args)
        {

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

        string? currentTipObjects;

        public void Move(InputArgs args)
        {
            var pointerObject = new PointObject(args.X, args.Y);
            DeviceObject? deltaDevice = null;
            PathObject? deltaPath = null;
            string? objectTip = null;

            if (manager.CurrentPage != null)
            {
                // Every building under the pointer reassigns deltaPath, so the last matching
                // building in list order decides the section, and it may reset deltaPath to null.
                // deltaDevice keeps the last zone found.
                foreach (var building in objects.Where(o => o is BuildingObject && o.CheckContains(pointerObject)))
                {
                    deltaPath = ((BuildingObject)building).Sections.FirstOrDefault(s => s.CheckContains(pointerObject));
                    if (deltaPath != null)
                    {
                        var sectionDevice = deltaPath.ShowedZones.FirstOrDefault(d => d.ZoneObject.CheckContains(pointerObject))?.ZoneObject;
                        if (sectionDevice != null)
                        {
                            deltaDevice = sectionDevice;
                        }
                    }
                }

                if (deltaPath == null)
                {
                    // Fallback for paths outside any building: LastOrDefault picks the latest
                    // matching entry in list order, unlike the device fallback below, which takes
                    // the first.
                    deltaPath = objects.LastOrDefault(o => o is PathObject && o.CheckContains(pointerObject)) as PathObject;
                }

                if (deltaDevice == null)
                {
                    deltaDevice = (objects.FirstOrDefault(o => o is DeviceObject && o.CheckContains(pointerObject))) as DeviceObject;
                }

                if (deltaPath != null)
                {
                    // Assigns only on change, so hovering inside one path does not reassign the
                    // same value on every move.
                    if (deltaPath != manager.ObjectToManage)
                    {
                        manager.ObjectToManage = deltaPath;
                    }
                }
                else manager.ObjectToManage = null;

                if (deltaDevice != null)
                {
                    // Each affect adds a line, e.g. device Id 5 named "Pump" with affects "A" and
                    // "B" gives "5: Pump\n  - A\n  - B".
                    var affectTips = "";
                    if (deltaDevice.Model.AffectClasses != null && deltaDevice.Model.AffectClasses.Count > 0)
                    {
                        foreach (AffectInfoModel affect in deltaDevice.Model.AffectClasses)
                        {
                            affectTips += "\n";
                            affectTips += "  - " + affect.Description;
                        }
                    }
                    objectTip = $"{deltaDevice.Model.Id}: {deltaDevice.Model.Name}";
                    if (!string.IsNullOrWhiteSpace(affectTips)) objectTip += affectTips;
                }
                else if (deltaPath != null && deltaPath.Models != null && deltaPath.Models.Count > 0)
                {
                    var sectionTip = "";

                    for (int i = 0; i < deltaPath.Models.Count; i++)
                    {

                        var section = deltaPath.Models[i];
                        var affectTips = "";
                        if (section.AffectClasses != null && section.AffectClasses.Count > 0)
                        {
                            foreach (AffectInfoModel affect in section.AffectClasses)
                            {
                                affectTips += "\n";
                                affectTips += "  - " + affect.Description;
                            }
                        }
                        sectionTip += $"{section.Id}: {section.Name}";
                        if (!string.IsNullOrWhiteSpace(affectTips)) sectionTip += affectTips;
                        // Models are joined with single newlines, and no trailing newline follows
                        // the last model.
                        if (i < deltaPath.Models.Count - 1) sectionTip += "\n";
                    }

                    if (!string.IsNullOrWhiteSpace(sectionTip)) objectTip = sectionTip;
                }

                if (objectTip != null)
                {
                    if (manager.CurrentPage.Tip == null)
                    {
                        manager.CurrentPage.Tip = manager.ObjectsCreator.CreateTipObject(args.X, args.Y, tipFrameStyle, objectTip, 14);
                    }
                    else
                    {
                        // Move takes a relative offset, so the delta from the tip's current
                        // position puts it exactly at the pointer: tip at (10, 20) and pointer at
                        // (15, 22) gives Move(5, 2).
                        var deltaX = args.X - manager.CurrentPage.Tip.Position.X;
                        var deltaY = args.Y - manager.CurrentPage.Tip.Position.Y;

                        manager.CurrentPage.Tip.Move(deltaX, deltaY);
                        if (manager.CurrentPage.Tip.Text.Text != objectTip)
                        {
                            manager.CurrentPage.Tip.Text.Text = objectTip;
                        }
                    }
                    manager.Invalidate?.Invoke();
                    // The early return skips the tip removal below, which must only run when there
                    // is nothing to show.
                    return;
                }

                // Repaints only when a tip actually disappears, so moving over empty space
                // repaints nothing.
                if (manager.CurrentPage.Tip != null)
                {
                    manager.CurrentPage.Tip = null;
                    manager.Invalidate?.Invoke();
                }
            }
        }

        public void OnSelectTool()
        {
            UpdateObjectList();
        }

        public void UpdateObjectList()
        {
            // A new list replaces the old one instead of clearing it, and the list stays empty
            // when there is no current page.
            objects = new List<IObject>();
            if (manager.CurrentPage != null)
            {
                foreach (var layer in manager.CurrentPage.ObjectsLayers.Select(f => f.Objects.Select(t => t)))
                {
                    foreach (var o in layer)
                    {
                        objects.Add(o);
                    }
                }
            }
        }

        public void Reset()
        {
            // The tip is dropped without calling Invalidate, so it stays visible until the next
            // repaint.
            if (manager.CurrentPage != null)
            {
                manager.CurrentPage.Tip = null;
            }
        }

        public void RightDown(InputArgs args)
        {
            List<IObject> visibleObjects = new List<IObject>();
            // Cleared before the page check, so a right click with no page still leaves nothing
            // selected.
            manager.ObjectToManage = null;

            if (manager.CurrentPage == null) return;

            visibleObjects.Add(manager.CurrentPage.Substrate);

            clickedObject = null;

            var clickPosition = args;

            double x = clickPosition.X;
            double y = clickPosition.Y;

            // Unlike the cached list used by Move, this reads the live layers and adds wall
            // children too, so it reflects objects added after the tool was selected.
            foreach (var o in manager.CurrentPage.ObjectsLayers.Select(f => f.Objects.Select(t => t)))
            {
                foreach (var o2 in o)
                {
                    visibleObjects.Add(o2);
                    if (o2 is WallObject && (o2 as WallObject).Children != null && (o2 as WallObject).Children.Count > 0)
                    {
                        foreach (var child in (o2 as WallObject).Children)
                        {
                            visibleObjects.Add(child as IObject);
                        }
                    }
                }
            }

            if (visibleObjects.Count > 0)
            {
                //сначала выделяем здание
                IObject? building = visibleObjects.FirstOrDefault(o => o is BuildingObject && o.CheckContains(new PointObject(x, y)));
                if (building != null)
                {
                    // The first section of the first building under the click is chosen; a
                    // building with no section at that point leaves ObjectToManage null, so the
                    // path search below runs.
                    PathObject? section = ((BuildingObject)building).Sections.FirstOrDefault(s => s.CheckContains(new PointObject(x, y)));
                    manager.ObjectToManage = section;
                }

                //Потом выделяем раздел
                if (manager.ObjectToManage == null)
                {
                    building = visibleObjects.FirstOrDefault(o => o is PathObject && o.CheckContains(new PointObject(x, y)));
                    manager.ObjectToManage = building;
                }
            }
        }

        public void RightUp(InputArgs args)
        {

        }
    }
}
