using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArmCross.Models;
using ArmCross.Services.UIService.DockWrapper;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.ViewModels;
using ArmCross.Views;
using ArmCross.Views.CustomTreeView;
using ArmCross.Views.SiteCard;
using ArmCross.Views.SiteScheme;
using ArmCross.Views.SiteScheme.SiteSchemeControl;
using ArmCross.Views.SiteScheme.ToolsSettings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Model.Core;
using SchemeManager;
using SchemeManager.Controls;
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;
using Xunit;
using static ArmCross.Tests.UI;

namespace ArmCross.Tests
{
    // The site scheme editor (SiteSchemeWindow + SiteSchemeViewModel + 002_SchemeManager) driven through its window and
    // the pointer on the page control, against the server stand-in: site 1 «Берёзка», device 101 with sections
    // 1 «Торговый зал» (zones 1-3) and 2 «Подсобка» (zones 4-5), no scheme yet; alarm 1 on device 101.
    [Collection("App services")]
    public class SiteSchemeTests
    {
        /// <summary>
        /// Looked up in the data service on each access, so it reflects the latest data after a
        /// request such as SetSite.
        /// </summary>
        private static SiteModel Site => App.DataService.Sites.First(s => s.Id == 1);

        // the text of the message box that shows up, answered with the button of that string key
        private async Task<string> Message(string answer = "ok")
        {
            // This local version waits with the default patience and reads the box itself.
            var box = await Opened<MessageBoxWindow>();
            // The second TextBlock of the box holds the message text.
            var text = box.GetLogicalDescendants().OfType<TextBlock>().ElementAt(1).Text;
            // The button is found by its localized text and clicked by raising the event, not
            // through a command.
            box.GetLogicalDescendants().OfType<Button>().First(b => (string)b.Content == App.StringResourcesService[answer])
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return text;
        }

        // the site tree's "scheme" menu item (OpenSiteScheme) on site 1: the editor window once the server answered SITE_PLAN_GET
        private async Task<(SiteSchemeWindow Window, SiteSchemeViewModel Scheme)> OpenScheme(AppHarness app)
        {
            // Calls OpenSiteScheme directly on the tree's view model rather than through the menu
            // item.
            var tree = app.Main.FindDock<SiteTreeViewGrid, SiteTreeViewModel>(true, App.StringResourcesService["sites"]).Item2;
            tree.SelectedItem = Site;
            tree.OpenSiteScheme();
            var window = await Opened<SiteSchemeWindow>();
            var scheme = (SiteSchemeViewModel)window.DataContext;
            // FieldText changing to the noScheme string marks that the server's answer has been
            // handled.
            await WaitFor(() => scheme.FieldText == App.StringResourcesService["noScheme"]);
            return (window, scheme);
        }

        // a new page through the naming window (Enter saves the name)
        private async Task AddPage(SiteSchemeWindow window, params string[] names)
        {
            // One press opens the naming window; every name but the last must be refused, for
            // example "ab" (under three characters) or a name already taken.
            Press(window, "addPage");
            SiteSchemePageNamingWindow naming = null;
            foreach (var name in names)
            {
                // The naming window is looked up again for each name.
                naming = await Opened<SiteSchemePageNamingWindow>();
                naming.FindControl<TextBox>("nameField").Text = name;
                naming.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
                if (name != names.Last())
                    Assert.Equal(App.StringResourcesService[name.Length < 3 ? "nameShorterThanThree" : "nameExists"], await Message());
            }
            // Needs at least one name, otherwise naming is still null here.
            await WaitFor(() => !naming.IsVisible);
        }

        /// <summary>
        /// Converts a point of the page control into window coordinates; Value throws if the two
        /// share no visual root.
        /// </summary>
        private static Point At(SiteSchemeWindow window, double x, double y) => window.pageControl.TranslatePoint(new Point(x, y), window).Value;

        private static void Click(SiteSchemeWindow window, double x, double y, MouseButton button = MouseButton.Left)
        {
            window.MouseMove(At(window, x, y));
            window.MouseDown(At(window, x, y), button);
            window.MouseUp(At(window, x, y), button);
            // Running queued dispatcher jobs lets the editor finish its work on the click before
            // the next step.
            Dispatcher.UIThread.RunJobs();
        }

        private static void Outline(SiteSchemeWindow window, params (double x, double y)[] points)
        {
            foreach (var (x, y) in points)
                Click(window, x, y);
            // A right click on the first point closes the outline.
            Click(window, points[0].x, points[0].y, MouseButton.Right);
        }

        private static void Render()
        {
            // A forced render tick plus the queued jobs make the page draw, which the wall-related
            // checks need.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
        }

        // the editor's button with the text of that string key
        private static void Press(Control view, string key)
        {
            // Only buttons already in the visual tree are found; the key is used as the failure
            // message if the button is disabled.
            var button = view.GetVisualDescendants().OfType<Button>().First(b => (b.Content as string) == App.StringResourcesService[key]);
            Assert.True(button.IsEffectivelyEnabled, key);
            // Runs the button's command with its parameter instead of raising a click.
            button.Command.Execute(button.CommandParameter);
        }

        private static T Settings<T>(SiteSchemeWindow window) where T : Control
        {
            // Layout is updated so the settings view of the newly selected tool exists; Single
            // then requires exactly one such view.
            window.UpdateLayout();
            return window.GetVisualDescendants().OfType<T>().Single();
        }

        /// <summary>
        /// Flattens the dock tree root first, descending through VisibleDockables of each dock;
        /// non-dock items end a branch.
        /// </summary>
        private static IEnumerable<IDockable> Dockables(IDockable dock) => new[] { dock }.Concat((dock as IDock)?.VisibleDockables?.SelectMany(Dockables) ?? Enumerable.Empty<IDockable>());

        /// <summary>
        /// Points are sorted by X then Y and written with at most one decimal.
        /// </summary>
        private static string Points(IEnumerable<PointObject> points) => string.Concat(points.OrderBy(p => p.X).ThenBy(p => p.Y).Select(p => $" ({p.X:0.#} {p.Y:0.#})"));

        /// <summary>
        /// A building shows its wall count and the type names of the units set in its walls; its
        /// inner sections have no models, so their id list is empty.
        /// </summary>
        private static string Describe(IObject o) => o switch
        {
            BuildingObject b => "building" + Points(b.Vertices) + $" walls {b.Walls.Count}:" + string.Concat(b.Walls.SelectMany(w => w.Children).Select(u => " " + u.GetType().Name))
                + " sections " + string.Join(",", b.Sections.Select(Describe)),
            PathObject s => "section " + string.Join("+", s.Models.Select(m => m.Id)) + Points(s.GetPoints()) + string.Concat(s.ShowedZones.Select(z => " zone " + Describe(z.ZoneObject))),
            DeviceObject d => $"device {d.Model.Id}{Points(d.GetPoints())}",
            TextObject t => $"text {t.Text}",
            _ => o.GetType().Name
        };

        /// <summary>
        /// All layers of a page are flattened into one list joined by " | ".
        /// </summary>
        private static string Describe(Manager manager) => string.Join("\n", manager.Pages.Select(p => p.Name + ": " + string.Join(" | ", p.ObjectsLayers.SelectMany(l => l.Objects).Select(Describe))));

        [AvaloniaFact]
        public async Task Engineer_opens_the_scheme_from_the_site_tree_zooms_pans_and_locks_the_zoom()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var (window, scheme) = await OpenScheme(app);
            Assert.Equal(string.Format(App.StringResourcesService["xSiteScheme"], Site.Name), window.Title);
            // A fresh site has no pages until one is added.
            Assert.False(scheme.HavePages);
            await AddPage(window, "План");
            var border = (ScalableBorder)window.pageControl.Parent;
            // The editor's cell size is 50.
            Assert.Equal(50, scheme.SchemeManager.Painter.CellSize);

            // One wheel step up raises zoom from 1 to 1.2.
            window.MouseWheel(At(window, 100, 100), new Vector(0, 1));
            Assert.Equal(1.2, scheme.SchemeManager.Painter.Zoom, 3);
            window.MouseMove(At(window, 300, 200));
            // A middle-button drag pans: the pointer moves 50 left and 50 up at zoom 1.2, and each
            // offset reads -60.
            window.MouseDown(At(window, 300, 200), MouseButton.Middle);
            window.MouseMove(At(window, 250, 150));
            window.MouseUp(At(window, 250, 150), MouseButton.Middle);
            Assert.Equal(-60, border.OffsetX, 3);
            Assert.Equal(-60, border.OffsetY, 3);
            // The page's own state holds the same X offset as the border.
            Assert.Equal(-60, scheme.SelectedPage.PageState.OffsetX);

            // With zooming locked, the same wheel step leaves zoom at 1.2 and the status shows the
            // locked text.
            scheme.ZoomingBlockSwitch();
            window.MouseWheel(At(window, 100, 100), new Vector(0, 1));
            Assert.Equal(1.2, scheme.SchemeManager.Painter.Zoom, 3);
            Assert.Equal(App.StringResourcesService["locked"], scheme.ZoomingStatus);
        }

        [AvaloniaFact]
        public async Task Scheme_drawn_with_every_tool_is_saved_on_the_server_reopened_and_shown_read_only_in_the_card()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var (window, scheme) = await OpenScheme(app);
            await AddPage(window, "Этаж 1");
            var manager = scheme.SchemeManager;

            scheme.BuildingToolSelected = true;
            Outline(window, (100, 100), (400, 100), (400, 300), (100, 300));
            // The wall tool's two clicks at x 250 divide the building into the two sections listed
            // in the result.
            scheme.WallsToolSelected = true;
            Click(window, 250, 100);
            Click(window, 250, 300);
            scheme.AperturesToolSelected = true;
            // Aperture kind 0 puts a WindowObject into the wall at (175, 100).
            Settings<WallUnitToolSettingsView>(window).GetLogicalDescendants().OfType<ComboBox>().Single().SelectedIndex = 0;
            Click(window, 175, 100);
            scheme.SectionToolSelected = true;
            // The combo box's second entry makes the outline section 2.
            Settings<PathToolSettingsView>(window).GetLogicalDescendants().OfType<ComboBox>().Single().SelectedIndex = 1;
            Outline(window, (500, 100), (700, 100), (700, 300), (500, 300));
            scheme.DeviceToolSelected = true;
            // The zone is chosen by clicking its button in the device settings, the way a user
            // picks it.
            var zone4 = Settings<DeviceToolSettingsView>(window).GetVisualDescendants().OfType<Button>().First(b => b.DataContext is SchemeManager.Models.InfoModels.ZoneModel { Id: 4 });
            zone4.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Click(window, 600, 200);
            scheme.TextToolSelected = true;
            Settings<TextToolSettingsView>(window).GetLogicalDescendants().OfType<TextBox>().Single().Text = "Вход";
            Click(window, 150, 350);
            scheme.SelectionToolSelected = true;
            // Switching to selection and rendering give the walls their outline before the scheme
            // is described.
            Render();

            var drawn = Describe(manager);
            Assert.Equal("Этаж 1: section 2 (500 100) (500 300) (700 100) (700 300)"
                + " | building (100 100) (100 300) (250 100) (250 300) (400 100) (400 300) walls 7: WindowObject"
                + " sections section  (100 100) (100 300) (250 100) (250 300),section  (250 100) (250 300) (400 100) (400 300)"
                + " | device 4 (600 200) | text Вход", drawn);

            Press(window, "save");
            Assert.Equal(App.StringResourcesService["schemeSaved"], await Message());
            window.Close();

            // reopened in a dock tab (Sites_SiteSchemeOnTab)
            App.ConfigurationService.Sites_SiteSchemeOnTab = true;
            var tree = app.Main.FindDock<SiteTreeViewGrid, SiteTreeViewModel>().Item2;
            tree.OpenSiteScheme();
            // The tab appears after the server answers, so it is awaited before its view model is
            // read.
            await WaitFor(() => Dockables(App.UIService.Layout).OfType<DockItemWrapperViewModel>().Any(d => d.Control is SiteSchemeControl));
            var reopened = (SiteSchemeViewModel)Dockables(App.UIService.Layout).OfType<DockItemWrapperViewModel>().Single(d => d.Control is SiteSchemeControl).Control.DataContext;
            Assert.Equal(drawn, Describe(reopened.SchemeManager));
            Assert.Same(reopened.SchemeManager.Pages[0], reopened.SelectedPage);
            // The engineer's tab opens in edit mode with its first page selected.
            Assert.True(reopened.IsEngineerOnEditMode);

            ((System.Windows.Input.ICommand)tree.SiteCardCommand).Execute(null);
            var card = await Opened<CardWindow>();
            await WaitFor(() => card.FindControl<Border>("schemeBorder").Child is SiteSchemeControl);
            var shown = (SiteSchemeViewModel)((SiteSchemeControl)card.FindControl<Border>("schemeBorder").Child).DataContext;
            // The card's scheme is compared only once its ImageFiles are set.
            await WaitFor(() => shown.ImageFiles != null);
            Assert.Equal(drawn, Describe(shown.SchemeManager));
            // The card shows the scheme read-only: selecting the building tool does not change the
            // current tool.
            Assert.False(shown.IsEngineerOnEditMode);
            shown.BuildingToolSelected = true;
            Assert.IsNotType<SchemeManager.Models.Tools.BuildingTool>(shown.SchemeManager.CurrentTool);
        }

        [AvaloniaFact]
        public async Task Selected_object_is_moved_with_the_pointer_shows_its_settings_and_is_deleted()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var (window, scheme) = await OpenScheme(app);
            await AddPage(window, "Этаж 1");
            scheme.DeviceToolSelected = true;
            var tool = (SchemeManager.Models.Tools.DeviceTool)scheme.SchemeManager.CurrentTool;
            // Zone 1 is set on the tool directly instead of through the settings buttons.
            tool.SetCurrent(tool.Zones.First(z => z.Id == 1));
            Click(window, 200, 200);
            // Layer 2 of a page holds the devices.
            var device = scheme.SelectedPage.ObjectsLayers[2].Objects.OfType<DeviceObject>().Single();

            scheme.SelectionToolSelected = true;
            // Clicking with the selection tool on the device selects it and shows its settings,
            // bound to the device itself.
            Click(window, 200, 200);
            Assert.Same(device, scheme.SelectedPage.SelectedObject);
            Assert.Same(device, Settings<ArmCross.Views.SiteScheme.ObjectsSettings.DeviceSettings>(window).DataContext);
            window.MouseDown(At(window, 200, 200), MouseButton.Left);
            window.MouseMove(At(window, 300, 250));
            window.MouseUp(At(window, 300, 250), MouseButton.Left);
            // After the drag the device's position is the release point (300, 250).
            Assert.Equal((300d, 250d), (device.Position.X, device.Position.Y));

            Press(window, "deleteSelected");
            Assert.Empty(scheme.SelectedPage.ObjectsLayers[2].Objects);
            // Deleting removes the device from its layer and clears the selection flag.
            Assert.False(scheme.IsAnyObjectSelected);
        }

        [AvaloniaFact]
        public async Task Window_dragged_onto_another_wall_leaves_its_first_wall()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var (window, scheme) = await OpenScheme(app);
            await AddPage(window, "Этаж 1");
            scheme.BuildingToolSelected = true;
            Outline(window, (100, 100), (400, 100), (400, 300), (100, 300));
            scheme.AperturesToolSelected = true;
            Settings<WallUnitToolSettingsView>(window).GetLogicalDescendants().OfType<ComboBox>().Single().SelectedIndex = 0;
            Click(window, 175, 100);
            scheme.SelectionToolSelected = true;
            // Rendering before the pick gives the walls their outline, which the selection of the
            // unit below depends on.
            Render();
            var building = scheme.SelectedPage.ObjectsLayers[1].Objects.OfType<BuildingObject>().Single();
            // Single requires the window to be the only unit across all walls.
            var unit = building.Walls.SelectMany(w => w.Children).Single();

            Click(window, 175, 100);
            Assert.Same(unit, scheme.SelectedPage.SelectedObject);
            window.MouseDown(At(window, 175, 100), MouseButton.Left);
            window.MouseMove(At(window, 250, 300));
            window.MouseUp(At(window, 250, 300), MouseButton.Left);
            // After the drag there is still exactly one unit, so it left its first wall, and it
            // now hangs on the bottom wall, whose start Y is 300.
            Assert.Same(unit, building.Walls.SelectMany(w => w.Children).Single());
            Assert.Equal(300, unit.Parent.StartPoint.Y);
        }

        [AvaloniaFact]
        public async Task Pages_are_named_renamed_deleted_renewed_and_cleared()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var (window, scheme) = await OpenScheme(app);
            // "ab" is refused as too short before "Этаж 1" is taken; the second call's "Этаж 1" is
            // refused as taken before "Этаж 2".
            await AddPage(window, "ab", "Этаж 1");
            await AddPage(window, "Этаж 1", "Этаж 2");
            Assert.Equal(new[] { "Этаж 1", "Этаж 2" }, scheme.SchemeManager.Pages.Select(p => p.Name));

            Press(window, "renamePage");
            var naming = await Opened<SiteSchemePageNamingWindow>();
            // The rename window opens filled with the selected page's name.
            Assert.Equal("Этаж 2", naming.FindControl<TextBox>("nameField").Text);
            naming.FindControl<TextBox>("nameField").Text = "Подвал";
            ((SiteSchemePageNamingViewModel)naming.DataContext).Save();
            await WaitFor(() => scheme.SelectedPage.Name == "Подвал");

            scheme.TextToolSelected = true;
            ((SchemeManager.Models.Tools.TextTool)scheme.SchemeManager.CurrentTool).Text = "Щит";
            Click(window, 100, 100);
            Press(window, "clear");
            // Clearing asks for confirmation; after "yes" no layer of the page holds any object.
            Assert.Equal(App.StringResourcesService["qClearField"], await Message("yes"));
            Assert.Empty(scheme.SelectedPage.ObjectsLayers.SelectMany(l => l.Objects));

            var old = scheme.SelectedPage;
            // The new page replaces the selected one, keeping its name and its place as the second
            // page, and becomes current.
            Press(window, "newScheme");
            Assert.NotSame(old, scheme.SelectedPage);
            Assert.Equal(new[] { "Этаж 1", "Подвал" }, scheme.SchemeManager.Pages.Select(p => p.Name));
            Assert.Same(scheme.SchemeManager.Pages[1], scheme.SchemeManager.CurrentPage);

            Press(window, "deletePage");
            // Deleting after confirmation leaves only "Этаж 1", which becomes the selected page.
            Assert.Equal(App.StringResourcesService["qDeleteCurrentScheme"], await Message("yes"));
            Assert.Equal("Этаж 1", scheme.SchemeManager.Pages.Single().Name);
            Assert.Same(scheme.SchemeManager.Pages[0], scheme.SelectedPage);
        }

        [AvaloniaFact]
        public async Task Operator_sees_section_tips_double_tap_opens_the_alarm_and_the_menu_disarms()
        {
            using var app = await AppHarness.LoginAs("operator");
            // the scheme an engineer saved: section 1 over (100 100)-(300 300)
            var drawing = new Manager(new List<SchemeManager.Models.InfoModels.SectionModel> { new SchemeManager.Models.InfoModels.SectionModel(1) { DeviceId = 101 } });
            drawing.Painter.CellSize = 10;
            drawing.AddPage();
            drawing.CurrentPage.Name = "План";
            drawing.CurrentTool = drawing.Tools.OfType<SchemeManager.Models.Tools.PathTool>().Single();
            foreach (var (x, y) in new[] { (100, 100), (300, 100), (300, 300), (100, 300) })
            {
                // Each corner gets only Move and LeftDown, with no LeftUp, and the right press
                // closes the outline.
                drawing.Move(new SchemeManager.Models.Args.InputArgs(x, y, KeyModifiers.None));
                drawing.LeftDown(new SchemeManager.Models.Args.InputArgs(x, y, KeyModifiers.None));
            }
            drawing.RightDown(new SchemeManager.Models.Args.InputArgs(0, 0, KeyModifiers.None));
            // The SVG is set as the site's plan and the site is sent to the server, so opening the
            // scheme loads this drawing.
            Site.SitePlan = drawing.ConvertToSvg();
            App.RequestService.SetSite(Site);

            var (window, scheme) = await OpenScheme(app);
            // The operator gets the manage tool and no edit mode.
            Assert.True(scheme.ManageToolSelected);
            Assert.False(scheme.IsEngineerOnEditMode);
            window.MouseMove(At(window, 200, 200));
            // Hovering inside the section shows a tip beginning with its id and the section name
            // the server holds.
            Assert.StartsWith("1: Торговый зал", scheme.SelectedPage.Tip.Text.Text);

            // Alarm 1 is already in the alarm manager before the double tap.
            Assert.Contains(app.Main.FindDock<AlarmManagerControl, AlarmManagerControlViewModel>().Item2.Alarms, a => a.AlarmId == 1);
            // Two press and release pairs at one point form a double tap, which opens the alarm
            // control for alarm 1.
            window.MouseDown(At(window, 200, 200), MouseButton.Left);
            window.MouseUp(At(window, 200, 200), MouseButton.Left);
            window.MouseDown(At(window, 200, 200), MouseButton.Left);
            window.MouseUp(At(window, 200, 200), MouseButton.Left);
            await WaitFor(() => app.Main.FindAlarmControlFromDocking(1) != null);

            // A right press and release opens the page control's context menu.
            window.MouseDown(At(window, 200, 200), MouseButton.Right);
            window.MouseUp(At(window, 200, 200), MouseButton.Right);
            Assert.True(window.pageControl.ContextMenu.IsOpen);
            window.pageControl.ContextMenu.Items.OfType<MenuItem>().Single(m => (string)m.Header == App.StringResourcesService["makeDisarm"])
                .Command.Execute(null);
            // Disarming is checked by the event that appears for device 101 afterwards.
            await WaitFor(() => App.DataService.Events.Any(e => e.DeviceId == 101 && e.Class == 4 && e.Active == 0));
        }

        [AvaloniaFact]
        public async Task Instruction_window_turns_its_pages_with_the_wheel()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var (window, scheme) = await OpenScheme(app);
            Press(window, "help");
            var instruction = await Opened<SchemeManagerInstructionWindow>();
            var pages = instruction.FindControl<TabControl>("InfoList");
            // The instruction has 13 tabs.
            Assert.Equal(13, pages.ItemCount);
            instruction.MouseWheel(new Point(400, 300), new Vector(0, 1));
            // One wheel step up lands on index 12, the last of the 13 tabs.
            Assert.Equal(12, pages.SelectedIndex);
        }
    }
}
