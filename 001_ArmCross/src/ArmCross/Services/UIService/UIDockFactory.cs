/*
 * Builds and maintains the Dock.Model layout tree for the application window and places user
 * controls into it. CreateLayout works in one of two modes. When the context is a UIConfigSet, it
 * rebuilds the dock tree from a saved ItemUIModel tree and links each model node to its new dock
 * through TreeRef. Otherwise it builds a fixed layout: a top pane split into left and right
 * document docks, above a bottom document dock, with those three docks kept in private properties.
 * AddDockedComponent picks a parent dock for a control according to the mode, wraps the control in
 * a DockItemWrapperViewModel, and replaces any wrapper of the same control type already in that
 * dock. Lookups walk the tree from rootDock, so CreateLayout must run before the adding, finding
 * and closing methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dock.Model.Core;
using Dock.Model.Controls;
using Dock.Model.Avalonia;
using Dock.Model.Avalonia.Controls;
using ArmCross.Services.UIService.DockWrapper;
using ArmCross.Services.UIService.Models;
using ArmCross.Utils;
using ArmCross.Interfaces;
using Avalonia.Controls;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using ArmCross.ViewModels;
using ArmCross.Utils.CustomControls.EventsViewer;

namespace ArmCross.Services.UIService
{
    public class UIDockFactory : Factory
    {
        /// <summary>
        /// Root of the tree returned by CreateLayout. It is null until then, and in that case
        /// getDockableChildrens called without an argument returns null.
        /// </summary>
        private IRootDock rootDock;
        /// <summary>
        /// The object given to the constructor. It decides the layout mode in CreateLayout and is
        /// what the "IRootDock" context locator in InitLayout returns.
        /// </summary>
        private object _context;
        /// <summary>
        /// Null whenever the context is not a UIConfigSet, so the saved-tree searches can only be
        /// used in loaded mode.
        /// </summary>
        public UIConfigSet ConfigUI { get { return _context as UIConfigSet ; } } 
        public bool LoadedMode{ get { return loadedConfigMode; } }

        /// <summary>
        /// Assigned only by CreateLayout: true for a UIConfigSet context, false otherwise.
        /// AddDockedComponent branches on it through LoadedMode.
        /// </summary>
        private bool loadedConfigMode = false;
        /// <summary>
        /// CreateLayout sets this to true in loaded mode, and only callers clear it. While it is
        /// true, AddDockedComponent drops a control whose dock cannot be resolved from the saved
        /// tree instead of building a fallback area for it.
        /// </summary>
        public bool Loading { get; set; } = false;


        public UIDockFactory(object context)
        {
            _context = context;
        }

        /// <summary>
        /// Parses a saved column width. A value containing "*" becomes a star width: "2*" gives
        /// Star 2, while a bare "*" leaves an empty string that fails to parse and gives Star 1.
        /// Any other value is read as pixels, so "120" gives Pixel 120, and text that does not
        /// parse, such as "auto", gives Auto. double.TryParse here uses the current culture, so
        /// whether "1.5" parses depends on the decimal separator.
        /// </summary>
        private DataGridLength DataGridLengthFromString(string val)
        {
            DataGridLength res;
            if(val.Contains("*"))
            {
                val = val.Replace("*", "");
                Double doubleValue;
                if(Double.TryParse(val, out doubleValue))
                    res = new DataGridLength(doubleValue, DataGridLengthUnitType.Star);
                else res = new DataGridLength(1, DataGridLengthUnitType.Star);
            }
            else
            {
                double doubleValue;
                if(double.TryParse(val, out doubleValue))
                    res = new DataGridLength(doubleValue, DataGridLengthUnitType.Pixel);
                else  res = new DataGridLength(1, DataGridLengthUnitType.Auto);
            }

            return res;
        }

        /// <summary>
        /// Chooses a parent dock for the control, wraps the control, and inserts it. In loaded mode
        /// the parent comes from the saved tree, keyed by the control's type name, and saved column
        /// widths are applied to its grid. In the fixed layout the place selects one of the three
        /// fixed areas, with fallbacks. If no parent is found, the method returns without adding
        /// anything.
        /// </summary>
        public void AddDockedComponent(UserControl _ui, UIDockPlace _place, string _title, UIDockContext context = null,bool focused = false)
        {
            IDock parentDockable = null;

            if(LoadedMode)
            {
                // The short type name, not the namespace-qualified one, is the key compared with
                // each Wrapper node's Data in the saved tree.
                string controlFullname = _ui.GetType().Name;
                IDock config_dock = null;
                
                // This breadth-first search also sets Owner on every node it queues, and the
                // Owner.TreeRef read below depends on that.
                ItemUIModel config_dock_model = FindTreeElementFromConfig(controlFullname);
                
                // Every dock reachable from App.UIService.Layout, used just below to confirm that
                // the saved dock is still attached to the live layout.
                List<IDock> dockables_stack = getDockableChildrens(App.UIService.Layout);

                if(config_dock_model != null)
                {
                    // CreateLayoutFromUITree stored the created dock in the owner node's TreeRef.
                    // The search only returns nodes whose owner has a TreeRef set.
                    config_dock = (config_dock_model.Owner.TreeRef as IDock);
                    // Any exception raised while applying the saved extras is logged, and
                    // placement of the control continues.
                    try
                    {
                        if(!string.IsNullOrWhiteSpace(config_dock_model.Extra))
                        {

                            // Extra holds a JSON object of per-control settings. Array values
                            // arrive as JArray because Newtonsoft keeps nested JSON as JToken
                            // objects when the target type is object.
                            Dictionary<string, object> extra = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, Object>>(config_dock_model.Extra);
                            IWithGrid withGrid = _ui as IWithGrid;
                            if(withGrid != null)
                            {
                                if(withGrid.GridInControl != null)
                                {
                                    // Column widths are read under this exact key. Each entry is
                                    // read as a string such as "120" or "2*" and converted by
                                    // DataGridLengthFromString.
                                    if(extra.TryGetValue("coulumns_sizes", out object columnsSizes))
                                    {

                                        var cSize = columnsSizes as Newtonsoft.Json.Linq.JArray;

                                        if(cSize != null)
                                            if(cSize.Count > 0)
                                            {
                                                // Only the first min(saved, current) columns are
                                                // set. For example, with 5 saved widths and 3 grid
                                                // columns, columns 0 to 2 receive widths and the
                                                // last two saved values are ignored. With 2 saved
                                                // widths and 4 columns, columns 2 and 3 keep their
                                                // current width.
                                                for(int i = cSize.Count <= withGrid.GridInControl.Columns.Count ? 
                                                    cSize.Count : withGrid.GridInControl.Columns.Count, 
                                                    j = 0; j < i; j++)
                                                {
                                                    string strwidth = cSize[j].Value<string>();
                                                    withGrid.GridInControl.Columns[j].Width = DataGridLengthFromString(strwidth);
                                                }
                                            }
                                    }
                                }
                            }
                            // An events control has its class filter cleared before the saved
                            // "filters" array is examined.
                            if(_ui is ArmCross.Views.EventsControl)
                            {
                                var evControl = (_ui as ArmCross.Views.EventsControl);
                                var evViewer = evControl.FindControl<EventsViewer>("EventsV");
                                if(evViewer != null)
                                {
                                    evViewer.ClassCleanCommand();
                                    if(extra != null)
                                    {
                                        foreach(KeyValuePair<string, object> kv in extra)
                                        {
                                            // Only the "filters" entry of the extras is looked at,
                                            // and its items are read as integers.
                                            if(kv.Key == "filters")
                                            {
                                                var filters = kv.Value as Newtonsoft.Json.Linq.JArray;
                                                if(filters.Count > 0)
                                                {
                                                    foreach(var fitem in filters)
                                                    {
                                                        int filterClassKey = (int)fitem; 
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                    catch (Exception ex) { App.LogService.Print(ex); }
                }
                
                // A dock named in the saved tree but no longer in the live layout is discarded,
                // which sends the control to the fallback branch below. If no saved dock was
                // found, Contains(null) is false and config_dock simply stays null.
                if(!dockables_stack.Contains(config_dock))
                    config_dock = null;

                if(config_dock != null)
                {
                    parentDockable = config_dock;
                    // HasExistDockable checks membership under rootDock, while the check above
                    // used App.UIService.Layout. A named area for the place is looked up or built
                    // only when the dock is missing from rootDock's tree.
                    if(!HasExistDockable(parentDockable))
                    {
                        if(App.UIService.Layout.VisibleDockables.Count > 0)
                        {
                            // The layout's first child is taken as the container that new areas
                            // are appended to, and it must be an IDock.
                            var proportional = (App.UIService.Layout.VisibleDockables.First() as IDock);
                            if(proportional.VisibleDockables != null)
                            {
                                
                                // For Bottom, the code reuses any dock titled BottomDocumentDock
                                // anywhere in the layout. Failing that, it appends a
                                // MiddleSplitter and a new bottom dock to the container, in that
                                // order, so the splitter sits between the existing content and the
                                // new area.
                                if(_place == UIDockPlace.Bottom)
                                {
                                    IDock deckBottom = FindDockFromCollection(App.UIService.Layout.VisibleDockables, "BottomDocumentDock");
                                    if(deckBottom == null)
                                    {
                                        var splitterDock = new ProportionalDockSplitter()
                                        {
                                            Id = "MiddleSplitter",
                                            Title = "MiddleSplitter",
                                        };
                                        deckBottom = CreateBottom();

                                        proportional.VisibleDockables.Add(splitterDock);
                                        proportional.VisibleDockables.Add(deckBottom);
                                    }
                                    parentDockable = deckBottom;
                                }
                                else
                                {
                                    // A newly created TopPane already contains left and right
                                    // areas and is attached before the searches below. Those
                                    // searches therefore find these areas instead of adding a
                                    // second pair.
                                    IDock deckTop = FindDockFromCollection(App.UIService.Layout.VisibleDockables, "TopPane");
                                    if(deckTop == null)
                                    {
                                        deckTop = CreateTop();
                                        proportional.VisibleDockables.Add(deckTop);
                                    }
                                    // Any place other than LeftTop, RightTop or Bottom keeps the
                                    // saved dock as the parent.
                                    if(_place == UIDockPlace.LeftTop)
                                    {
                                        IDock deckLeftTop = FindDockFromCollection(App.UIService.Layout.VisibleDockables, "LeftTopDocumentDock");
                                        if(deckLeftTop == null)
                                        {
                                            deckLeftTop = CreateTopLeft();
                                            deckTop.VisibleDockables.Add(deckLeftTop);
                                        }
                                        parentDockable = deckLeftTop;
                                    }
                                    else if(_place == UIDockPlace.RightTop)
                                    {
                                        IDock deckRightTop = FindDockFromCollection(App.UIService.Layout.VisibleDockables, "RightTopDocumentDock");
                                        if(deckRightTop == null)
                                        {
                                            deckRightTop = CreateTopRight();
                                            deckTop.VisibleDockables.Add(deckRightTop);
                                        }
                                        parentDockable = deckRightTop;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The saved tree has no usable dock for this control. While a load is in
                    // progress the control is skipped entirely.
                    if(Loading)
                        return;
                    // Otherwise the control goes into the first dock, in pre-order, that already
                    // holds a non-dock item such as a wrapper.
                    IDock anyWithOnlyDockables = dockables_stack.FirstOrDefault(dc => dc.VisibleDockables != null 
                        && dc.VisibleDockables.Any(vd => !(vd is IDock)));
                    if(anyWithOnlyDockables != null)
                        parentDockable = anyWithOnlyDockables;
                    else
                    {
                        // If no such dock exists, a vertical MainLayout holding a single
                        // ContentLayout document dock is added to rootDock and becomes its active
                        // and default dockable. The control then goes into ContentLayout.
                        var documentDock = new DocumentDock()
                        {
                            Id = "ContentLayout",
                            Title = "ContentLayout",
                            VisibleDockables = CreateList<IDockable>(),
                            IsCollapsable = true,
                            Proportion = 0.45,
                        };
                        var content_dock = new ProportionalDock
                        {
                            Title = "MainLayout",
                            Proportion = double.NaN,
                            Orientation = Orientation.Vertical,
                            ActiveDockable = null,
                            VisibleDockables = CreateList<IDockable>
                            (
                                documentDock
                            )
                        };
                        rootDock.ActiveDockable = content_dock;
                        rootDock.DefaultDockable = content_dock;
                        rootDock.VisibleDockables.Add(content_dock);
                        parentDockable = documentDock;
                    }
                }

            }
            else
            {
                // In the fixed layout, RightTop and Bottom map to their own areas, and every other
                // place maps to the top-left area.
                if(_place == UIDockPlace.RightTop)
                    parentDockable = TopRightDockable;
                else if(_place == UIDockPlace.Bottom)
                    parentDockable = BottomDockable;
                else
                    parentDockable = TopLeftDockable;

                // An area may have left the tree, for example after RecalculateDockableAreas
                // removed it once it was empty. In that case the top-left area is tried next, and
                // then the dock found by FindReservedDock.
                if(!HasExistDockable(parentDockable))
                    parentDockable =  TopLeftDockable;

                if(!HasExistDockable(parentDockable))
                {
                    parentDockable = FindReservedDock();
                }

                // In this mode an events control has its starting class filters selected, instead
                // of having saved filters applied as in loaded mode.
                var ev = _ui as ArmCross.Views.EventsControl;
                if(ev != null)
                {
                    var evViewer = ev.FindControl<EventsViewer>("EventsV");
                    if(evViewer != null)
                    {
                        evViewer.SelectStartClassFilters();
                    }
                }
            }

            if(parentDockable == null)
                return;

            // The Id is built from the control's hash code, so re-adding the same control instance
            // produces the same Id.
            DockItemWrapperViewModel control = new DockItemWrapperViewModel(_ui)
            {
                Id = $"DockItemWrapperView{_ui.GetHashCode()}",
                Title = _title,
                Factory = this,
                Context = context
            };

            // Looks for a wrapper in the parent that already holds a control of the same runtime
            // type. Because such a wrapper is replaced in place, keeping its tab position, this
            // method never adds a second wrapper of one type to a dock.
            IDockable anyDockableWrapper =  parentDockable.VisibleDockables?.FirstOrDefault(i => 
                (i as DockItemWrapperViewModel).Control.GetType() == _ui.GetType());
            
            if(anyDockableWrapper != null)
            {
                int wrapperIndex = parentDockable.VisibleDockables.IndexOf(anyDockableWrapper);
                // Assigning by index bypasses AddDockable, so the new wrapper's Owner is set here
                // by hand.
                parentDockable.VisibleDockables[wrapperIndex] = control;
                control.Owner = parentDockable;
            }
            else
            {
                AddDockable(parentDockable, control);
            }
            // The dock's selected tab changes only when focused is true.
            if(focused)
            {
                parentDockable.ActiveDockable = control;
            }
        }

        /// <summary>
        /// Places a control in the same document dock as parentControl, which is matched by
        /// reference among the docked wrappers. If parentControl is not docked, the call goes to
        /// AddDockedComponent with the RightTop place. Unlike that method, this path always appends
        /// and never replaces a wrapper of the same type.
        /// </summary>
        public void AddDockedComponentNearParent(UserControl userControl, string title,  UIDockContext context, UserControl parentControl, bool focused = false)
        {
            var parentDock = FindDockFromParent(parentControl);
            if(parentDock == null)
            {
                AddDockedComponent(userControl, UIDockPlace.RightTop, title,  context,focused);
            }
            else
            {
                DockItemWrapperViewModel control = new DockItemWrapperViewModel(userControl)
                {
                    Id = $"DockItemWrapperView{userControl.GetHashCode()}",
                    Title = title,
                    Factory = this,
                    Context = context
                };
                AddDockable(parentDock, control);
                if(focused)
                {
                    parentDock.ActiveDockable = control;
                }
            }
        }

        /// <summary>
        /// Visits every dock under rootDock. In each DocumentDock it removes the first wrapper
        /// whose control is a TypeTypeControl and disposes that control's DataContext if it
        /// implements IDisposable. A document dock emptied this way is removed from its owner when
        /// the owner is a ProportionalDock. Neighbouring splitters are left where they are. At most
        /// one wrapper is removed per dock on each call.
        /// </summary>
        public void CloseDockControls<TypeTypeControl>()
        {

            List<IDock> dockables_stack = getDockableChildrens();
            foreach(IDock dockable in dockables_stack)
            {
                if(dockable is DocumentDock)
                {
                    var document = (dockable as DocumentDock);
                    var anyControl = document.VisibleDockables.FirstOrDefault(d => (d as DockItemWrapperViewModel).Control is TypeTypeControl);
                    if(anyControl != null)
                    {
                        document.VisibleDockables.Remove(anyControl);
                        ((anyControl as DockItemWrapperViewModel).Control.DataContext as IDisposable)?.Dispose();
                        if(document.VisibleDockables.Count == 0)
                        {
                            var proportion = document.Owner as ProportionalDock;
                            if(proportion != null)
                                proportion.VisibleDockables.Remove(document);
                        }
                    }
                }
            }
        }

        public void CloseDockControl<TypeTypeControl>(TypeTypeControl ui)
        {

            var control = App.UIService.GetDockItemWrappers<TypeTypeControl>();

        }

        /// <summary>
        /// Breadth-first walk of the saved tree from ConfigUI.Tree. It returns the dock created for
        /// the owner of the first matching Wrapper node. Because | binds tighter than &amp;&amp;,
        /// the condition reads Wrapper &amp;&amp; (Data matches | any), so with any set to true the
        /// first Wrapper node with a resolved owner is returned whatever its Data. Owner links are
        /// assigned while children are queued, so the root node's Owner is never set here.
        /// </summary>
        private IDock FindDockFromConfig(string controlName, bool any = false)
        {
            IDock result = null;
            var q = new Queue<ItemUIModel>();
            q.Enqueue(ConfigUI.Tree);

            while(q.Count > 0)
            {
                var currentModel = q.Dequeue();
                if(currentModel.Type == ItemTypeUIModel.Wrapper && currentModel.Data.CompareTo(controlName) == 0 | any)
                {
                    if(currentModel.Owner != null && currentModel.Owner.TreeRef != null)
                        return currentModel.Owner.TreeRef as IDock;
                }
                if(currentModel.Items?.Count > 0)
                {
                    foreach(var i in currentModel.Items)
                    {
                        i.Owner = currentModel;
                        q.Enqueue(i);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the same walk and match rule as FindDockFromConfig, but returns the Wrapper node
        /// itself. AddDockedComponent reads both Extra and Owner.TreeRef from it. Returns null when
        /// no node matches.
        /// </summary>
        private ItemUIModel FindTreeElementFromConfig(string controlName, bool any = false)
        {
            var q = new Queue<ItemUIModel>();
            q.Enqueue(ConfigUI.Tree);

            while(q.Count > 0)
            {
                var currentModel = q.Dequeue();
                if(currentModel.Type == ItemTypeUIModel.Wrapper && currentModel.Data.CompareTo(controlName) == 0 | any)
                {
                    if(currentModel.Owner != null && currentModel.Owner.TreeRef != null)
                        return currentModel;
                }
                if(currentModel.Items?.Count > 0)
                {
                    foreach(var i in currentModel.Items)
                    {
                        i.Owner = currentModel;
                        q.Enqueue(i);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first search by Title, not Id, through nested docks. Each dock is tested before
        /// its children and the first match is returned. Non-dock items are skipped, and the any
        /// flag is only passed down the recursion.
        /// </summary>
        private IDock FindDockFromCollection(IList<IDockable> collection, string controlName, bool any = false)
        {
            IDock result = null;
            foreach(var dockable in collection)
            {
                if(!(dockable is IDock)) continue;

                var dock = dockable as IDock;
                if(dock.Title == controlName)
                    return dock;
                if(dock.VisibleDockables != null && dock.VisibleDockables.Count > 0)
                {
                    result = FindDockFromCollection(dock.VisibleDockables, controlName, any);
                    if(result != null)
                        return result;
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches from rootDock for the first wrapper whose control is a ControlType with a
        /// ViewModelType DataContext. Returns null when nothing matches.
        /// </summary>
        public Tuple<ControlType, ViewModelType> FindControl<ControlType, ViewModelType>(bool focus = false)
         where ControlType : UserControl, new() where ViewModelType : ViewModelBase, new()
        {
            return Find<ControlType, ViewModelType>(rootDock, focus);
        }

        /// <summary>
        /// Depth-first over owner.VisibleDockables. Each item is first tested as a wrapper; then,
        /// if it is a dock with children, it is searched recursively before moving to the next
        /// sibling. A wrapper whose control matches but whose DataContext has another type is
        /// passed over. With focus set, the matched wrapper becomes the active item of the dock
        /// that directly contains it.
        /// </summary>
        public Tuple<ControlType, ViewModelType> Find<ControlType, ViewModelType>(IDock owner, bool focus = false) 
        where ControlType : UserControl, new() where ViewModelType : ViewModelBase, new()
        {
            ControlType control = default(ControlType);
            ViewModelType viewModel = default(ViewModelType);
            foreach(var dockable in owner.VisibleDockables)
            {
                var item = dockable as DockItemWrapperViewModel;
                if(item != null)
                {
                    if( item.Control != null &&
                        (control = item.Control as ControlType) != null &&
                        (viewModel = control.DataContext as ViewModelType) != null)
                    {
                        if(focus)
                        {
                            owner.ActiveDockable = dockable;
                        }
                        return new Tuple<ControlType, ViewModelType>(control, viewModel);
                    }
                }
                if(!(dockable is IDock)) continue;

                var dock = dockable as IDock;
                if(dock.VisibleDockables != null && dock.VisibleDockables.Count > 0)
                {
                    var r = Find<ControlType, ViewModelType>(dock, focus);
                    if(r != null)
                        return r;
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first DocumentDock under rootDock that holds a wrapper whose control is the
        /// same instance as parentControl. Returns null if there is none.
        /// </summary>
        private IDock FindDockFromParent(UserControl parentControl)
        {
            IDock result = null;

            List<IDock> dockables_stack = getDockableChildrens(rootDock);
            foreach(IDock dockable in dockables_stack)
            {
                if(dockable is DocumentDock)
                {
                    var document = (dockable as DocumentDock);
                    if(document.VisibleDockables?.Count > 0)
                    {
                        for(int i = 0; i < document.VisibleDockables.Count; i++)
                        {
                            var item = document.VisibleDockables[i] as DockItemWrapperViewModel;
                            if(item?.Control == parentControl)
                            {
                                return dockable;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Descends from rootDock along the first child that is a dock but not a splitter. It stops
        /// at a dock that is empty or already holds a wrapper. In the fixed layout with all areas
        /// present, the path MainDock, MainLayout, TopPane ends at the empty LeftTopDocumentDock.
        /// </summary>
        public IDock FindReservedDock()
        {
            IDock result = rootDock;
            bool run = true;
            while(run)
            {
                if(result.VisibleDockables == null || result.VisibleDockables.Count == 0 || 
                result.VisibleDockables.Any(i => i is DockItemWrapperViewModel))
                    run = false;
                else
                    result = result.VisibleDockables.FirstOrDefault(i => i is IDock && i is not ProportionalDockSplitter) as IDock;
            }

            return result;
        }

        /// <summary>
        /// True when the dockable is rootDock or any dock below it. Wrappers are never in the list,
        /// so passing one returns false. Without a root the list is null and the result is false.
        /// </summary>
        private bool HasExistDockable(IDockable dockable)
        {
            List<IDock> dockables_stack = getDockableChildrens(rootDock);
            return  dockables_stack != null ? dockables_stack.Contains(dockable) : false;
        }

        /// <summary>
        /// Removes each DocumentDock that has no items from its owner, but only when that owner's
        /// child list is not empty, so empty areas stop taking space. The fixed-area properties
        /// still point to removed docks, which is why AddDockedComponent checks HasExistDockable
        /// before using them.
        /// </summary>
        public void RecalculateDockableAreas()
        {
            IDock root = rootDock;
            List<IDock> dockables_stack = getDockableChildrens(rootDock);
            foreach(IDock dockable in dockables_stack)
            {
                if(dockable is DocumentDock)
                {
                    if(dockable.VisibleDockables == null || dockable.VisibleDockables.Count == 0)
                    {
                        if((dockable.Owner as IDock)?.VisibleDockables.Count > 0)
                            (dockable.Owner as IDock).VisibleDockables.Remove(dockable);
                    }
                }
            }
        }

        /// <summary>
        /// True when any Wrapper node below the saved tree's root has Data equal to name. Matching
        /// uses ordinal ==, unlike the CompareTo used by the config searches. The root node itself
        /// is not tested, and without a config tree the result is false.
        /// </summary>
        public bool HaveWraper(string name)
        {
            if(name == null)
                return false;
            if(ConfigUI?.Tree?.Items != null && ConfigUI?.Tree?.Items.Count > 0)
                return FindWraper(name, ConfigUI.Tree.Items);
            return false;
        }

        /// <summary>
        /// Depth-first search over items and their nested Items. It stops at the first Wrapper
        /// whose Data equals name.
        /// </summary>
        public bool FindWraper(string name, List<ItemUIModel> items)
        {
            foreach(var item in items)
            {
                if(item.Type == ItemTypeUIModel.Wrapper && item.Data == name)
                    return true;
                if(item.Items != null && item.Items.Count > 0)
                {
                    if(FindWraper(name, item.Items))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Flattens the dock tree into a pre-order list of IDock: the source first, then each child
        /// dock followed by its descendants. Non-dock items are left out. The Contains checks keep
        /// a dock reachable through two parents from appearing twice, at a linear cost per insert.
        /// With no source and no rootDock the method returns null.
        /// </summary>
        public List<IDock> getDockableChildrens(IDock source = null)
        {
            if(source == null)
            {
                if(rootDock == null)
                    return null;
                source = rootDock; 
            }
            List<IDock> result = new List<IDock>(100);
            if(!result.Contains(source))
                result.Add(source);
            if(source.VisibleDockables == null)
                return result;

            foreach(IDockable dockable in source.VisibleDockables)
            {
                var dck = dockable as IDock;
                if(dck != null)
                {
                    if(!result.Contains(dck))
                        result.Add(dck);
                    List<IDock> childs = getDockableChildrens(dck);
                    foreach(var i in childs)
                    {
                        if(!result.Contains(i))
                            result.Add(i);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The fixed layout's areas. They are assigned only by CreateLayout when the context is not
        /// a UIConfigSet, so in loaded mode they stay null, as do their locator entries.
        /// </summary>
        private IDock TopLeftDockable { get; set; }
        private IDock TopRightDockable { get; set; }
        private IDock BottomDockable { get; set; }
        /// <summary>
        /// Recursively turns an ItemUIModel node into a dock. Root, Main, Proportional, Splitter
        /// and Document nodes map to dock types, copying Proportion and, for proportional docks,
        /// Orientation. Each created dock gets an empty child list and is stored in the node's
        /// TreeRef, which AddDockedComponent later reaches through a Wrapper node's owner. Other
        /// node types, such as Wrapper, produce no dock and are left out of the layout.
        /// </summary>
        private IDock CreateLayoutFromUITree(ItemUIModel tree)
        {
            IDock result = null;
            if(tree.Type == ItemTypeUIModel.Root)
            {
                result = CreateRootDock();
            }
            else if(tree.Type == ItemTypeUIModel.Main)
            {
                result = new MainDockViewModel();
            }
            else if(tree.Type == ItemTypeUIModel.Proportional)
            {
                // Docks built here get no Title. The Title searches in AddDockedComponent
                // therefore find only areas made later by CreateTop, CreateBottom and the related
                // methods.
                result = new ProportionalDock
                {
                    Proportion = tree.Proportion,
                    Orientation = tree.Orientation
                };

            }
            else if(tree.Type == ItemTypeUIModel.Splitter)
            {
                result = new ProportionalDockSplitter
                {
                    Proportion = tree.Proportion
                };
            }
            else if(tree.Type == ItemTypeUIModel.Document)
            {
                result = new DocumentDock
                {
                    Proportion = tree.Proportion
                };
            }
            else
            {
                result = null;
            }

            if(result != null)
            {
                result.VisibleDockables = CreateList<IDockable>();
                tree.TreeRef = result;
            }


            for(int i = 0; i < tree.Items?.Count; i++)
            {
                var child = CreateLayoutFromUITree(tree.Items[i]);
                if(child != null)
                    result.VisibleDockables.Add(child);
            }
            return result;
        }
        /// <summary>
        /// Creates a new right area with the same Id and Title as the fixed layout's.
        /// AddDockedComponent looks it up by that Title.
        /// </summary>
        public DocumentDock CreateTopRight()
        {
            return new DocumentDock
            {
                Id = "RightTopDocumentDock",
                Title = "RightTopDocumentDock",
                VisibleDockables = CreateList<IDockable>(),
                IsCollapsable = true
            };
        }
        /// <summary>
        /// Creates a new left area with the same Id and Title as the fixed layout's.
        /// AddDockedComponent looks it up by that Title.
        /// </summary>
        public DocumentDock CreateTopLeft()
        {
            return new DocumentDock
            {
                Id = "LeftTopDocumentDock",
                Title = "LeftTopDocumentDock",
                VisibleDockables = CreateList<IDockable>(),
                IsCollapsable = true
            };
        }
        /// <summary>
        /// Creates a new bottom area with the same Id, Title and 0.45 proportion as the fixed
        /// layout's bottom area.
        /// </summary>
        public DocumentDock CreateBottom()
        {
            return new DocumentDock
            {
                Id = "BottomDocumentDock",
                Title = "BottomDocumentDock",
                VisibleDockables = CreateList<IDockable>(),
                IsCollapsable = true,
                Proportion = 0.45,
            };
        }

        /// <summary>
        /// Creates a horizontal pane holding a new left area, a splitter and a new right area.
        /// AddDockedComponent finds it by the "TopPane" title.
        /// </summary>
        public ProportionalDock CreateTop()
        {
            return new ProportionalDock
            {
                Id = "TopPane",
                Title = "TopPane",
                Proportion = 0.45,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = CreateList<IDockable>
                (
                    CreateTopLeft(),
                    new ProportionalDockSplitter()
                    {
                        Id = "TopMiddleSplitter",
                        Title = "TopMiddleSplitter",
                    },
                    CreateTopRight()
                )
            };
        }
        /// <summary>
        /// Builds, from new docks, the same vertical shape that CreateLayout uses in fixed mode:
        /// top pane, splitter, bottom area. Unlike CreateLayout, it does not store the areas in the
        /// private properties.
        /// </summary>
        public ProportionalDock CreateMain()
        {
            return new ProportionalDock
            {
                Title = "MainLayout",
                Proportion = double.NaN,
                Orientation = Orientation.Vertical,
                ActiveDockable = null,
                VisibleDockables = CreateList<IDockable>
                (
                    CreateTop(),
                    new ProportionalDockSplitter()
                    {
                        Id = "MiddleSplitter",
                        Title = "MiddleSplitter",
                    },
                    CreateBottom()
                )
            };
        }
        /// <summary>
        /// With a UIConfigSet context, builds the tree from the saved model and sets Loading. The
        /// result is cast to IRootDock, so the saved tree is expected to start with a Root node. If
        /// the root's first child is a ProportionalDock, that child becomes active and default.
        /// Otherwise a new empty MainLayout becomes active and default without being added to the
        /// root's children.
        /// </summary>
        public override IRootDock CreateLayout()
        {
            if(_context is UIConfigSet)
            {
                loadedConfigMode = true;
                Loading = true;
                var conf = _context as UIConfigSet;
                rootDock = CreateLayoutFromUITree(conf.Tree) as IRootDock;

                if(rootDock.VisibleDockables.Count > 0 && rootDock.VisibleDockables[0] is ProportionalDock)
                {
                    rootDock.ActiveDockable = rootDock.VisibleDockables[0];
                    rootDock.DefaultDockable = rootDock.VisibleDockables[0];
                }
                else
                {
                    var content_dock = new ProportionalDock
                    {
                        Title = "MainLayout",
                        Proportion = double.NaN,
                        Orientation = Orientation.Vertical,
                        ActiveDockable = null,
                        VisibleDockables = CreateList<IDockable>()
                    };
                    rootDock.ActiveDockable = content_dock;
                    rootDock.DefaultDockable = content_dock;
                }
                return rootDock;
            }
            else
            {
                // Fixed mode: builds a vertical MainLayout containing TopPane (left area,
                // splitter, right area), then a splitter, then the bottom area. The three areas
                // are kept in properties for AddDockedComponent and the locators.
                loadedConfigMode = false;
                TopLeftDockable = new DocumentDock
                {
                    Id = "LeftTopDocumentDock",
                    Title = "LeftTopDocumentDock",
                    VisibleDockables = CreateList<IDockable>(),
                    IsCollapsable = true
                };
                TopRightDockable = new DocumentDock
                {
                    Id = "RightTopDocumentDock",
                    Title = "RightTopDocumentDock",
                    VisibleDockables = CreateList<IDockable>(),
                    IsCollapsable = true
                };

                BottomDockable = new DocumentDock
                {
                    Id = "BottomDocumentDock",
                    Title = "BottomDocumentDock",
                    VisibleDockables = CreateList<IDockable>(),
                    IsCollapsable = true,
                    Proportion = 0.45,
                };

                var content_dock = new ProportionalDock
                {
                    Title = "MainLayout",
                    Proportion = double.NaN,
                    Orientation = Orientation.Vertical,
                    ActiveDockable = null,
                    VisibleDockables = CreateList<IDockable>
                    (
                        new ProportionalDock()
                        {
                            Id = "TopPane",
                            Title = "TopPane",
                            Proportion = 0.45,
                            Orientation = Orientation.Horizontal,
                            ActiveDockable = null,
                            VisibleDockables = CreateList<IDockable>
                            (
                                TopLeftDockable,
                                new ProportionalDockSplitter()
                                {
                                    Id = "TopMiddleSplitter",
                                    Title = "TopMiddleSplitter",
                                },
                                TopRightDockable
                            )
                        },
                        new ProportionalDockSplitter()
                        {
                            Id = "MiddleSplitter",
                            Title = "MiddleSplitter",
                        },
                        BottomDockable
                    )
                };

                // The root is named MainDock, and that layout is its only child.
                rootDock = CreateRootDock();
                rootDock.Id = "MainDock";
                rootDock.Title = "MainDock";

                rootDock.ActiveDockable = content_dock;
                rootDock.DefaultDockable = content_dock;
                rootDock.VisibleDockables = CreateList<IDockable>(content_dock);
                
                return rootDock;
            }
        }
        /// <summary>
        /// Registers locators, then runs the base initialization over the layout. Dock ids map to
        /// rootDock and the three fixed areas, and "IRootDock" maps to the constructor context. The
        /// lambdas read the fields only when invoked, so later reassignments are seen, and in
        /// loaded mode the area entries return null.
        /// </summary>
        public override void InitLayout(IDockable layout)
        {
            DockableLocator = new Dictionary<string, Func<IDockable?>>()
            {
                ["Root"] = () => rootDock,
                ["LeftTopDocumentDock"] = () => TopLeftDockable,
                ["RightTopDocumentDock"] = () => TopRightDockable,
                ["BottomDocumentDock"] = () => BottomDockable
            };

            ContextLocator = new Dictionary<string, Func<object>>()
            {
                ["IRootDock"] = () => _context
            };

            base.InitLayout(layout);
        }
    }
}
