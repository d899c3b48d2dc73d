using System.Collections.Generic;
using System.Linq;
using ArmCross.Interfaces;
using ArmCross.Services.UIService.DockWrapper;
using ArmCross.Services.UIService.Models;
using ArmCross.ViewModels;
using Avalonia.Threading;
using Dock.Model.Controls;
using Dock.Model.Core;
using Newtonsoft.Json;
using Place = ArmCross.Services.UIService.UIDockPlace;

namespace ArmCross.Services.UIService
{
    /// <summary>
    /// The docked panels of the main window: the layout built by UIDockFactory and its appearance,
    /// saved on the server as the operator's data "apperance" (a UIConfigSet in JSON)
    /// </summary>
    public class UIService
    {
        /// <summary>
        /// For the callers that write UIService.UIDockPlace.LeftTop
        /// </summary>
        public static class UIDockPlace
        {
            public const Place LeftTop = Place.LeftTop;
        }

        private const string ApperanceName = "apperance";

        // the saved appearance; null: the default layout
        private UIConfigSet config;

        public IRootDock Layout { get; private set; }

        public UIDockFactory Factory { get; private set; }

        public void Init()
        {
            // Factory gets config before CreateLayout, so a saved tree shapes the new layout; with
            // null config the default layout is built.
            Factory = new UIDockFactory(config);
            Layout = Factory.CreateLayout();
            // Saved names go on the docks before InitLayout runs, so the layout is initialised
            // with them.
            if (config != null)
                NameDocks(config.Tree);
            Factory.InitLayout(Layout);
        }

        public List<DockItemWrapperView> GetDockItemWrappers<T>()
        {
            return Wrappers().Where(w => w.Control is T).Select(w => w.View).ToList();
        }

        public void SaveApperance()
        {
            App.RequestService.OperatorDataSet(ApperanceName, JsonConvert.SerializeObject(new UIConfigSet { Tree = ToModel(Layout) }));
        }

        /// <summary>
        /// Asks the server for the saved appearance: SetApperance applies the answer
        /// </summary>
        public void LoadApperance()
        {
            App.RequestService.OperatorDataGet(ApperanceName);
        }

        /// <summary>
        /// Forgets the saved appearance and returns to the default layout
        /// </summary>
        public void RestoreApperance()
        {
            App.RequestService.OperatorDataDel(ApperanceName);
            config = null;
            Rebuild();
        }

        /// <summary>
        /// The saved appearance from the server: kept for Init while the program loads, applied at once later
        /// </summary>
        public void SetApperance(string value)
        {
            // An empty or null answer means nothing is saved, so config goes back to null and the
            // default layout is used.
            config = string.IsNullOrEmpty(value) ? null : JsonConvert.DeserializeObject<UIConfigSet>(value);
            // Before Init, Layout is null and the value is only kept for Init. Later, Rebuild
            // replaces the shown layout, so it is posted to the Avalonia UI thread.
            if (Layout != null)
                Dispatcher.UIThread.Post(Rebuild);
        }

        private IEnumerable<DockItemWrapperViewModel> Wrappers()
        {
            return Factory.getDockableChildrens(Layout).Where(d => d.VisibleDockables != null)
                .SelectMany(d => d.VisibleDockables.OfType<DockItemWrapperViewModel>());
        }

        // a new layout with the open tabs moved into it; the main window shows it
        private void Rebuild()
        {
            // The wrappers must be taken from the old layout before Init replaces Layout. Their
            // views are disposed, but Control, Title and Context are carried into the new layout.
            var wrappers = Wrappers().ToList();
            foreach (var wrapper in wrappers)
                wrapper.View.Dispose();
            Init();
            Factory.Loading = false;
            foreach (var wrapper in wrappers)
            {
                // The first wrapper of each control type goes back to its old area. Later ones of
                // the same type go next to it. E.g. with three tabs of one type, the first returns
                // to its area and the other two are placed near it.
                var first = wrappers.First(w => w.Control.GetType() == wrapper.Control.GetType());
                // A tab that was the active one in its dock stays active.
                var active = (wrapper.Owner as IDock)?.ActiveDockable == wrapper;
                if (first == wrapper)
                    Factory.AddDockedComponent(wrapper.Control, PlaceOf(wrapper), wrapper.Title, wrapper.Context as UIDockContext, active);
                else
                    Factory.AddDockedComponentNearParent(wrapper.Control, wrapper.Title, wrapper.Context as UIDockContext, first.Control, active);
            }
            Factory.RecalculateDockableAreas();
            // The main window shows whatever factory and layout its view model holds, so the
            // rebuild becomes visible only here.
            var mainViewModel = App.MainWindow.DataContext as MainWindowViewModel;
            mainViewModel.DockFactory = Factory;
            mainViewModel.DockLayout = Layout;
        }

        private static Place PlaceOf(IDockable wrapper)
        {
            var id = wrapper.Owner?.Id;
            // A wrapper with no owner, or an owner with any other Id, goes to LeftTop.
            return id == "RightTopDocumentDock" ? Place.RightTop : id == "BottomDocumentDock" ? Place.Bottom : Place.LeftTop;
        }

        // the loaded docks get back their titles (the factory looks docks up by them), also as Ids
        private static void NameDocks(ItemUIModel item)
        {
            // Only docks with saved Data are renamed. The recursion stops where Items is null.
            if (item.TreeRef is IDock dock && item.Data != null)
                dock.Id = dock.Title = item.Data;
            item.Items?.ForEach(NameDocks);
        }

        private static ItemUIModel ToModel(IDockable dockable)
        {
            var item = new ItemUIModel { Proportion = dockable.Proportion, Data = dockable.Title };
            if (dockable is DockItemWrapperViewModel wrapper)
            {
                item.Type = ItemTypeUIModel.Wrapper;
                // For a wrapper, Data holds the control's type name rather than its title.
                item.Data = wrapper.Control.GetType().Name;
                var grid = (wrapper.Control as IWithGrid)?.GridInControl;
                if (grid != null)
                    item.Extra = JsonConvert.SerializeObject(new Dictionary<string, object>
                    {
                        ["coulumns_sizes"] = grid.Columns.Select(c => c.Width.IsStar ? c.Width.Value + "*" : c.Width.IsAbsolute ? c.Width.Value.ToString() : "Auto")
                    });
                return item;
            }
            // The first matching test wins, so the order matters. Anything unmatched is saved as
            // Document.
            item.Type = dockable is MainDockViewModel ? ItemTypeUIModel.Main : dockable is IRootDock ? ItemTypeUIModel.Root
                : dockable is IProportionalDockSplitter ? ItemTypeUIModel.Splitter
                : dockable is IProportionalDock ? ItemTypeUIModel.Proportional : ItemTypeUIModel.Document;
            item.Orientation = (dockable as IProportionalDock)?.Orientation ?? Orientation.Horizontal;
            // Non-docks, and docks with no visible dockables, get Items null.
            item.Items = (dockable as IDock)?.VisibleDockables?.Select(ToModel).ToList();
            return item;
        }
    }
}
