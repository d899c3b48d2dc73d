/*
 * Turns one parsed SVG group into a scheme editor object, with its `Class` text choosing both how
 * the raw inner markup is parsed and which object is built. Setting `ContentStr` fills `Content`
 * with child SVG items through `SvgOpener`. `ToObject` then converts those children, recursing
 * into nested `GroupModel`s for buildings, sections and walls. For a building it also merges wall
 * ends and section corners that `IsPointsEqual` treats as equal, so that they share point objects.
 * `PerpendicularLine` supplies the foot-of-perpendicular calculation used to measure wall width.
 */
using Avalonia;
using SchemeManager.Controls.Objects;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models.InfoModels;
using SchemeManager.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SchemeManager.Models.SvgModels
{
    /// <summary>
    /// One SVG group node whose `Class` string selects parsing in `ContentStr` and construction in
    /// `ToObject`; for a section group `Id`, `DeviceId` and `Name` hold '|'-separated lists.
    /// </summary>
    public class GroupModel : ISvgItem
    {
        private string contentStr;
        public string Class { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }

        public string DeviceId { get; set; }

        public int DevType { get; set; }

        public bool HideName { get; set; }

        public bool OpenSideY { get; set; }

        public bool OpenSideX { get; set; }

        /// <summary>
        /// Kept as raw text and read only for zone groups, where a comma decimal separator is
        /// accepted.
        /// </summary>
        public string Size { get; set; }

        public List<ISvgItem> Content { get; set; }

        public string ContentStr {
            get => contentStr;
            // `Class` must already be set when this runs: with an unrecognised or missing class,
            // `Content` is left as it was, and stays null on a new instance.
            set {
                contentStr = value;
                if (Class == "building")
                {
                    Content = SvgOpener.GetGroups(value);
                }
                else if (Class == "section")
                {
                    Content = SvgOpener.GetSectionItems(value);
                }
                else if (Class == "zone")
                {
                    Content = SvgOpener.GetZoneItems(value);
                }
                else if (Class == "wall")
                {
                    Content = SvgOpener.GetWallItems(value);
                }
                else if (Class == "substrate")
                {
                    Content = new List<ISvgItem>
                    {
                        SvgOpener.ParseImage(value)
                    };
                }
                else if (Class == "door")
                {
                    Content = new List<ISvgItem>
                    {
                        SvgOpener.ParsePath(value)
                    };
                }
                else if (Class == "window")
                {
                    Content = new List<ISvgItem>
                    {
                        SvgOpener.ParsePath(value)
                    };
                }
                else if (Class == "text")
                {
                    Content = new List<ISvgItem>
                    {
                        SvgOpener.ParseText(value)
                    };
                }
            }
        }


        /// <summary>
        /// Builds the editor object for this group from `Content`, so `ContentStr` must have been
        /// set first; an unrecognised `Class` returns null.
        /// </summary>
        public IObject ToObject()
        {
            IObject result = null;
            if (Class == "building")
            {
                var building = new BuildingObject(new ObjectsCreator());
                building.Transform = new Matrix(1, 0, 0, 1, 0, 0);
                building.Walls = new ObservableCollection<WallObject>();
                // Children that convert to paths become sections and children that convert to
                // walls become walls; any other result is dropped.
                foreach (var item in Content)
                {
                    IObject resultItem = item.ToObject();
                    if (resultItem is PathObject)
                    {
                        (resultItem as PathObject).DefaultColor = ArgbColorModel.FromUInt32(0x7070FFFF);
                        building.Sections.Add(resultItem as PathObject);
                    }
                    else if (resultItem is WallObject)
                    {
                        building.Walls.Add(resultItem as WallObject);
                    }
                }
                // Pairwise snap: when two wall ends are equal by `IsPointsEqual` but differ under
                // `!=`, the later wall (index j) takes the earlier wall's point. Connected walls
                // then share one point, which the vertex list below depends on.
                for (int i = 0; i < building.Walls.Count - 1; i++)
                {
                    for (int j = i; j < building.Walls.Count; j++)
                    {

                        if (PointObject.IsPointsEqual(building.Walls[i].StartPoint, building.Walls[j].StartPoint) && building.Walls[i].StartPoint != building.Walls[j].StartPoint)
                        {
                            building.Walls[j].StartPoint = building.Walls[i].StartPoint;
                        }
                        if (PointObject.IsPointsEqual(building.Walls[i].StartPoint, building.Walls[j].EndPoint) && building.Walls[i].StartPoint != building.Walls[j].EndPoint)
                        {
                            building.Walls[j].EndPoint = building.Walls[i].StartPoint;
                        }
                        if (PointObject.IsPointsEqual(building.Walls[i].EndPoint, building.Walls[j].StartPoint) && building.Walls[i].EndPoint != building.Walls[j].StartPoint)
                        {
                            building.Walls[j].StartPoint = building.Walls[i].EndPoint;
                        }
                        if (PointObject.IsPointsEqual(building.Walls[i].EndPoint, building.Walls[j].EndPoint) && building.Walls[i].EndPoint != building.Walls[j].EndPoint)
                        {
                            building.Walls[j].EndPoint = building.Walls[i].EndPoint;
                        }
                    }
                }
                // Collects each distinct wall point once into `Vertices`; points shared by the
                // snapping step above are added only once.
                foreach (var wall in building.Walls)
                {
                    foreach (var point in wall.GetPoints())
                    {
                        if (!building.Vertices.Contains(point))
                        {
                            building.Vertices.Add(point);
                        }
                    }
                }
                // Rebinds each section's first figure to matching building vertices. Its start
                // point and every segment point that matches a vertex is replaced by that vertex.
                // Each segment is read as a `LineSegment`.
                foreach (var section in building.Sections)
                {
                    PointObject temp = building.Vertices.FirstOrDefault(v => PointObject.IsPointsEqual(section.Geometry.Figures[0].StartPoint, v) && section.Geometry.Figures[0].StartPoint != v);
                    if (temp != null)
                    {
                        section.Geometry.Figures[0].StartPoint = temp;
                    }

                    foreach (var segment in section.Geometry.Figures[0].Segments)
                    {
                        temp = building.Vertices.FirstOrDefault(v => PointObject.IsPointsEqual((segment as LineSegment).Point, v) && (segment as LineSegment).Point != v);
                        if (temp != null)
                        {
                            (segment as LineSegment).Point = temp;
                        }
                    }
                }
                result = building;
            }
            else if (Class == "section")
            {
                result = (Content.FirstOrDefault() as PathModel).ToObject();
                result.Type = ObjectTypesEnum.Section;
                // The three lists are matched by index. For example, Id "3|7", DeviceId "1|2" and
                // Name "A|B" give sections (3, 1, "A") and (7, 2, "B"). `devIds` and `names` need
                // at least as many parts as `ids`, and an unparsable id becomes 0 because
                // `TryParse` outputs 0 on failure.
                string[] ids = Id.Split('|');
                string[] devIds = DeviceId.Split('|');
                string[] names = Name.Split('|');
                (result as PathObject).Models = new ObservableCollection<SectionModel>();
                for (int i = 0; i < ids.Length; i++)
                {
                    int.TryParse(ids[i], out int resId);
                    int.TryParse(devIds[i], out int resDevId);
                    (result as PathObject).Models.Add(new SectionModel((uint)resId) { DeviceId = resDevId, Name = names[i] });
                }
                // Nested groups are zone groups; each becomes a `DeviceObject`, and its model is
                // listed in the section's `ShowedZones`.
                foreach (var item in Content.Where(c => c is GroupModel))
                {
                    IObject resultItem = item.ToObject();
                    (result as PathObject).ShowedZones.Add((resultItem as DeviceObject).Model);
                }
            }
            else if (Class == "zone")
            {
                var device = new DeviceObject();
                device.Transform = new Matrix(1, 0, 0, 1, 0, 0);
                // The zone's rect child gives the frame and its text child gives the name label;
                // the path child is found but not used further.
                var rectLem = Content.FirstOrDefault(c => c is RectModel);
                var pathLem = Content.FirstOrDefault(c => c is PathModel);
                var textLem = Content.FirstOrDefault(c => c is TextModel);
                device.Frame = (rectLem.ToObject() as RectangleObject);
                device.NameLabel = (textLem.ToObject() as TextObject);
                device.HideName = this.HideName;
                // A missing or unparsable `Size` keeps the default scale of 1.
                float size = 1;
                if (float.TryParse(Size.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture, out float resSize))
                {
                    size = resSize;
                }
                device.Size = size;
                // The device is placed 7.5 units per size step inside the frame corner. For
                // example, with TopLeft (100, 40) and size 2 the position is (115, 55).
                device.Position = new PointObject(device.Frame.TopLeft.X + 7.5 * size, device.Frame.TopLeft.Y + 7.5 * size);
                device.DeviceType = (ZoneTypesEnum)DevType;
                int.TryParse(Id, out int resId);
                int.TryParse(DeviceId, out int resDevId);
                // The zone model and the device point at each other, through `ZoneObject` here and
                // through `Model` on the next line.
                var zone = new ZoneModel((uint)resId) { DeviceId = resDevId, Name = Name, ZoneObject = device };
                device.Model = zone;
                result = device;
            }
            else if (Class == "wall")
            {
                var wall = new WallObject();
                wall.Transform = new Matrix(1, 0, 0, 1, 0, 0);
                foreach (var item in Content)
                {
                    if (item is PathModel)
                    {
                        IObject resultItem = item.ToObject();
                        // Reads the wall outline by point index: points 1 and 4 become the wall
                        // ends. The width is the distance from point 2 to its perpendicular foot
                        // on the line through points 0 and 5, so the figure needs at least six
                        // points.
                        var points = (item as PathModel).Figures[0].GetPoints();
                        wall.Style = (item as PathModel).Style;
                        wall.StartPoint = points.ElementAt(1);
                        wall.EndPoint = points.ElementAt(4);
                        PointObject temp = PerpendicularLine(points.ElementAt(0), points.ElementAt(5), points.ElementAt(2));
                        Vector vec = new Vector(temp.X - points.ElementAt(2).X, temp.Y - points.ElementAt(2).Y);
                        wall.Width = vec.Length;
                        wall.Path = resultItem as PathObject;
                    }
                    // Nested groups inside a wall are doors or windows; each is added to the
                    // wall's children and given the wall as its parent.
                    if (item is GroupModel)
                    {
                        IObject resultItem = item.ToObject();
                        wall.Children.Add(resultItem as IWallUnit);
                        (resultItem as IWallUnit).Parent = wall;
                    }
                }
                result = wall;
            }
            else if (Class == "door")
            {
                var door = new DoorObject();
                door.Transform = new Matrix(1, 0, 0, 1, 0, 0);
                var path = ((Content.FirstOrDefault() as PathModel).ToObject() as PathObject);
                door.Style = (Content.FirstOrDefault() as PathModel).Style;
                // The unit is anchored at the midpoint between the figure start and the first
                // point of segment index 1, so the figure needs at least two segments. For
                // example, (0, 0) and (10, 4) give (5, 2).
                var po = path.Geometry.Figures[0].StartPoint;
                var p1 = path.Geometry.Figures[0].Segments[1].GetPoints().FirstOrDefault();
                door.Path = path;
                door.AbsolutePosition = new PointObject((po.X + p1.X) / 2, (po.Y + p1.Y) / 2);
                // `OpenSideX` maps to `Right` and `OpenSideY` maps to `RightSide`.
                door.Right = this.OpenSideX;
                door.RightSide = this.OpenSideY;
                door.Pasted = true;
                result = door;
            }
            else if (Class == "window")
            {
                var window = new WindowObject();
                window.Transform = new Matrix(1, 0, 0, 1, 0, 0);
                var path = ((Content.FirstOrDefault() as PathModel).ToObject() as PathObject);
                window.Style = (Content.FirstOrDefault() as PathModel).Style;
                var po = path.Geometry.Figures[0].StartPoint;
                var p1 = path.Geometry.Figures[0].Segments[1].GetPoints().FirstOrDefault();
                window.Path = path;
                window.AbsolutePosition = new PointObject((po.X + p1.X) / 2, (po.Y + p1.Y) / 2);
                window.Pasted = true;
                result = window;
            }
            else if (Class == "substrate")
            {
                var substrate = ((Content.FirstOrDefault() as ImageModel).ToObject() as ImageObject);
                substrate.Transform = new Matrix(1, 0, 0, 1, 0, 0);
                substrate.IsSubstrate = true;
                result = substrate;
            }
            else if (Class == "text")
            {
                var text = ((Content.FirstOrDefault() as TextModel).ToObject() as TextObject);
                text.Transform = new Matrix(1, 0, 0, 1, 0, 0);
                result = text;
            }
            return result;
        }

        /// <summary>
        /// Returns the foot of the perpendicular from `o` onto the line through `a` and `b`, using
        /// the line form A·x + B·y + C = 0. For example, with a = (0, 0), b = (10, 0) and o = (3,
        /// 5): A = 0, B = 10, C = 0, giving (3, 0).
        /// </summary>
        public PointObject PerpendicularLine(PointObject a, PointObject b, PointObject o)
        {
            // The coefficients are rounded to 4 decimals, so an almost vertical line whose B
            // rounds to 0 takes the vertical branch.
            double A = System.Math.Round(a.Y - b.Y, 4);
            double B = System.Math.Round(b.X - a.X, 4);
            double C = System.Math.Round(a.X * b.Y - b.X * a.Y, 4);

            double x, y;

            if (B != 0)
            {
                double coeff = (System.Math.Pow(B, 2) + System.Math.Pow(A, 2)) / B;
                if (coeff != 0)
                {
                    // This is the standard foot formula multiplied through by B: y = (A²·o.Y −
                    // A·B·o.X − B·C)/(A² + B²), and x = o.X + A·(y − o.Y)/B.
                    y = (System.Math.Pow(A, 2) * o.Y / B - A * B * o.X / B - C) / coeff;
                    x = (A * (y - o.Y) + B * o.X) / B;
                }
                else
                    return a;
            }
            else
            {
                // When B is 0 the line is vertical at x = −C/A, so the foot keeps `o`'s y value.
                x = -C / A;
                y = o.Y;
            }
            return new PointObject(x, y);
        }


    }
}
