/*
 * Tests SchemeManager's Manager directly, with no window: tools are picked from Manager.Tools,
 * pointer input is fed as InputArgs in the order the page control sends it, and each page is
 * described as one line of text. A scheme drawn this way is rendered, exported to SVG and loaded
 * into a second Manager. The description must come out the same after loading, and exporting again
 * must give the same SVG. Each Manager gets its own freshly built section models, so the loaded
 * devices must point at the new manager's zones.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using SchemeManager;
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;
using SchemeManager.Models.Args;
using SchemeManager.Models.InfoModels;
using SchemeManager.Models.Tools;
using Xunit;

namespace ArmCross.Tests
{
    public class SchemeManagerTests
    {
        // What the server gives for a site: section 1 with zone 3, section 2 with zone 4 (device 7)
        private static List<SectionModel> SiteSections()
        {
            // Both sections belong to device 7, and each holds one zone: zone 3 in section 1, zone
            // 4 in section 2.
            var s1 = new SectionModel(1) { DeviceId = 7, Name = "Склад" };
            s1.Zones.Add(new ZoneModel(3) { DeviceId = 7, SectionId = 1, Name = "Датчик 3" });
            var s2 = new SectionModel(2) { DeviceId = 7, Name = "Офис" };
            s2.Zones.Add(new ZoneModel(4) { DeviceId = 7, SectionId = 2, Name = "Датчик 4" });
            return new List<SectionModel> { s1, s2 };
        }

        // the pointer as the page control feeds it to the manager
        private static void Click(Manager manager, double x, double y)
        {
            // One set of args goes through Move, LeftDown and LeftUp in that order, so the press
            // lands where the pointer was moved.
            var args = new InputArgs(x, y, KeyModifiers.None);
            manager.Move(args);
            manager.LeftDown(args);
            manager.LeftUp(args);
        }

        private static void Outline(Manager manager, params (double x, double y)[] points)
        {
            foreach (var (x, y) in points)
                Click(manager, x, y);
            // The right press ends the outline; its coordinates (0, 0) lie away from the clicked
            // points.
            manager.RightDown(new InputArgs(0, 0, KeyModifiers.None));
        }

        // the page control renders the current page (walls get their outline then)
        private static void Render(Manager manager)
        {
            // An 800 by 400 bitmap context, disposed after the page has drawn itself with the
            // manager's painter.
            using var dc = new RenderTargetBitmap(new PixelSize(800, 400)).CreateDrawingContext();
            manager.CurrentPage.Draw(dc, manager.Painter);
        }

        /// <summary>
        /// Up to two decimals are kept, so 600.5 is written as "(600.5 200)" and 100 as "(100
        /// 100)".
        /// </summary>
        private static string Points(IEnumerable<PointObject> points) => string.Concat(points.Select(p => $" ({p.X:0.##} {p.Y:0.##})"));

        /// <summary>
        /// Building vertices are sorted by X then Y, while walls keep their own point order;
        /// sections nest their zones' devices, and other object types show only their type name.
        /// </summary>
        private static string Describe(IObject o) => o switch
        {
            BuildingObject b => "building" + Points(b.Vertices.OrderBy(p => p.X).ThenBy(p => p.Y)) + " walls:" + string.Concat(b.Walls.Select(w => Points(w.GetPoints())))
                + " sections: " + string.Join(";", b.Sections.Select(Describe)),
            PathObject s => "section " + string.Join("+", s.Models.Select(m => m.Id)) + Points(s.GetPoints()) + " zones: " + string.Join(";", s.ShowedZones.Select(z => Describe(z.ZoneObject))),
            DeviceObject d => $"device {d.Model.Id}/{d.Model.DeviceId} {d.Model.Name}{Points(d.GetPoints())}",
            _ => o.GetType().Name
        };

        /// <summary>
        /// One line per page, layers separated by " | " and objects within a layer by ", ".
        /// </summary>
        private static string Describe(Manager manager) => string.Join("\n", manager.Pages.Select(p => p.Name + ": " + string.Join(" | ", p.ObjectsLayers.Select(l => string.Join(", ", l.Objects.Select(Describe))))));

        [AvaloniaFact]
        public void Scheme_drawn_with_tools_is_saved_as_svg_and_loaded_back()
        {
            // Invariant culture keeps the decimal point a "." both in Describe and in the SVG
            // text, on this thread and on threads started later.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            var manager = new Manager(SiteSections());
            // A cell size of 10 and zoom 1 are set before drawing, after which the clicked
            // coordinates come back unchanged in Describe, such as 600.5 for the device.
            manager.Painter.CellSize = 10;
            manager.Painter.Zoom = 1;
            manager.AddPage();
            manager.CurrentPage.Name = "План 1";

            manager.CurrentTool = manager.Tools.OfType<BuildingTool>().Single();
            Outline(manager, (100, 100), (400, 100), (400, 300), (100, 300));

            manager.CurrentTool = manager.Tools.OfType<PathTool>().Single();
            // The standalone outline becomes section 1, and the building's own section is section
            // 2.
            Outline(manager, (500, 100), (700, 100), (700, 300), (500, 300));

            var deviceTool = manager.Tools.OfType<DeviceTool>().Single();
            manager.CurrentTool = deviceTool;
            deviceTool.SetCurrent(manager.Zones.Single(z => z.Id == 3));
            // The device of zone 3 sits inside the standalone section, yet it shows as a separate
            // object in the device layer, not among that section's zones.
            Click(manager, 600.5, 200);
            deviceTool.SetCurrent(manager.Zones.Single(z => z.Id == 4));
            // The device of zone 4 is placed inside the building and shows under the building's
            // section 2.
            Click(manager, 200, 150);

            var drawn = Describe(manager);
            Assert.Equal("План 1: section 1 (500 100) (700 100) (700 300) (500 300) zones: "
                + " | building (100 100) (100 300) (400 100) (400 300) walls: (100 100) (400 100) (100 300) (100 100) (400 100) (400 300) (400 300) (100 300)"
                + " sections: section 2 (100 100) (400 100) (400 300) (100 300) zones: device 4/7 Датчик 4 (200 150)"
                + " | device 3/7 Датчик 3 (600.5 200)", drawn);

            // Rendering comes before the export so the walls have their outline when converted.
            Render(manager);
            var svg = manager.ConvertToSvg();

            // A new manager with new section models, so nothing is shared with the drawing
            // manager.
            var loaded = new Manager(SiteSections());
            bool failed = false;
            // The error event is watched so a failed load shows up as a plain assertion.
            loaded.OnSvgLoadingError += () => failed = true;
            loaded.LoadFromSvg(svg);

            Assert.False(failed);
            Assert.Equal(drawn, Describe(loaded));
            // The loaded device's Model is the very zone object of the loaded manager, not a
            // separate copy.
            Assert.Same(loaded.Zones.Single(z => z.Id == 3), ((DeviceObject)loaded.Pages[0].ObjectsLayers[2].Objects.Single()).Model);
            // Exporting the loaded scheme gives back exactly the same SVG text.
            Assert.Equal(svg, loaded.ConvertToSvg());
        }
    }
}
