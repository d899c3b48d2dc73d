/*
 * Places device markers for zones on the current page. SetCurrent picks a zone, first taking back
 * any earlier placement of that zone. InitializeDevice then builds a preview device, made of a
 * square frame and a standard device path, on layer index 2 and selects it, and Move keeps the
 * preview under the cursor. A left click either files the zone into the section path under the
 * cursor or leaves the device on layer 2 as a free marker. The click also marks the zone Pasted
 * and ends the preview, so each SetCurrent places one device.
 */
using Avalonia.Media;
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

namespace SchemeManager.Models.Tools
{
    public class DeviceTool : ModelBase, ITool
    {
        private Manager manager;
        private DeviceObject device;
        private StyleBase devicePathStyle;
        private StyleBase deviceFrameStyle;
        /// <summary>
        /// This is the scale factor: half the square's side is 7.5 × size, so the default of 1
        /// gives a side of 15.
        /// </summary>
        private float size = 1f;

        public string Title => "Устройство/датчик";

        public List<ZoneModel> Zones { get; set; }
        public List<SectionModel> Sections { get; set; }

        public ZoneModel CurrentZone { get; set; }

        public bool HideNames { get; set; }

        public float Size
        {
            get => size;
            set
            {
                size = value;
                // The preview is rebuilt around its position. With Size 0.5 the half size is 3.75,
                // so a device at (100, 100) gets a frame from (96.25, 96.25) to (103.75, 103.75).
                var halfSize = 7.5f * value;

                if (device != null)
                    device.Path = CreateStandartDevicePath(device.Position.X - halfSize, device.Position.Y - halfSize);

                if (device != null)
                    device.Frame = manager.ObjectsCreator.CreateRectangle(device.Position.X - halfSize, device.Position.Y - halfSize,
                        device.Position.X + halfSize, device.Position.Y + halfSize, deviceFrameStyle, false);

                manager?.Invalidate?.Invoke();
            }
        }

        /// <summary>
        /// A new list is built on every read.
        /// </summary>
        public List<float> AvalableSizes => new List<float> { 0.25f, 0.5f, 1.0f, 1.25f, 1.5f };

        public DeviceTool(Manager _manager)
        {
            manager = _manager;

            Zones = manager.Zones;
            // Only sections that have at least one zone are kept.
            Sections = manager.Sections.Where(s => s.Zones != null && s.Zones.Count > 0).ToList();
        }

        private PathObject CreateStandartDevicePath(double sx, double sy)
        {
            var devicePath = manager.ObjectsCreator.CreatePathGeometry(new System.Collections.ObjectModel.ObservableCollection<IPathFigure>(), Avalonia.Media.FillRule.EvenOdd);
            var devicePathContext = manager.ObjectsCreator.CreateGeometryContext(devicePath);

            PathConsts.MakeDevicePath(devicePathContext, ZoneTypesEnum.Default, sx, sy, Size);

            return manager.ObjectsCreator.CreatePathObject(devicePathStyle, devicePath, true, true);
        }

        private void InitializeDevice(double sx, double sy, ZoneModel zone = null)
        {
            // Nothing happens unless Zones has at least one entry. With a zone, a preview for it
            // is built at (sx, sy). Without a zone, CurrentZone, the page selection and the device
            // are cleared, which is how a placement ends.
            if (Zones != null && Zones.Count() > 0)
            {
                if (zone != null)
                    CurrentZone = zone;
                else
                {
                    CurrentZone = null;
                    manager.CurrentPage.SelectedObject = null;
                }

                if (CurrentZone != null)
                {
                    deviceFrameStyle = new StyleBase()
                    {
                        Fill = ArgbColorModel.FromUInt32(3439329279),
                        Stroke = ArgbColorModel.FromUInt32(4278190080),
                        Thickness = 0.2
                    };

                    devicePathStyle = new StyleBase()
                    {
                        Fill = ArgbColorModel.FromUInt32(3439329279),
                        Stroke = ArgbColorModel.FromUInt32(4278190080),
                        Thickness = 0.2
                    };

                    var halfSize = 7.5f * Size;
                    var frame = manager.ObjectsCreator.CreateRectangle(sx - halfSize, sy - halfSize, sx + halfSize, sy + halfSize, deviceFrameStyle, false);

                    var path = CreateStandartDevicePath(sx - halfSize, sy - halfSize);

                    device = manager.ObjectsCreator.CreateDeviceObject(new PointObject(sx, sy), CurrentZone, frame, path, Size);
                    device.manager = manager;

                    if (manager.CurrentPage != null)
                    {
                        manager.CurrentPage.ObjectsLayers[2].Objects.Add(device);
                        manager.CurrentPage.SelectedObject = device;
                    }
                }
                else
                    device = null;
            }
        }

        public void SetCurrent(ZoneModel zone)
        {
            // The unplaced preview is removed from the current page before the tool switches
            // zones.
            if (device != null)
                manager.CurrentPage.ObjectsLayers[2].Objects.Remove(device);

            // A zone that was already placed is taken back so it can be placed again. If its
            // marker is on layer index 2 of some page, it is removed there. Otherwise the zone is
            // searched for in the ShowedZones of building sections on every page.
            if (zone.Pasted)
            {
                var page = manager.Pages.FirstOrDefault(p => p.ObjectsLayers[2].Objects.Contains(zone.ZoneObject));

                if (page != null)
                {
                    zone.Pasted = false;
                    page.ObjectsLayers[2].Objects.Remove(zone.ZoneObject);
                }
                else
                {
                    foreach (var b in manager.Pages.SelectMany(p => p.ObjectsLayers[1].Objects.Where(o => o is BuildingObject)))
                    {
                        var section = (b as BuildingObject).Sections.FirstOrDefault(s => s.ShowedZones.Contains(zone));

                        if (section != null)
                        {
                            zone.Pasted = false;

                            if (zone != null)
                            {
                                // The section's model is removed only when no other shown zone in
                                // that section has the same section and device ids. A section
                                // still used by other zones keeps its model.
                                if (section.ShowedZones.Where(sz => sz.SectionId == zone.SectionId && sz.DeviceId == zone.DeviceId && sz != zone).Count() == 0)
                                {
                                    var sectionModel = section.Models.FirstOrDefault(m => m.Id == zone.SectionId && m.DeviceId == zone.DeviceId);
                                    section.Models.Remove(sectionModel);
                                }

                                section.ShowedZones.Remove(zone);

                                zone.ZoneObject = null;
                            }
                        }
                    }
                }
            }

            // The new preview starts at (0, 0) and moves to the cursor on the next Move.
            InitializeDevice(0, 0, zone);

            manager.Invalidate?.Invoke();
        }

        public void LeftDown(InputArgs args)
        {
            // Coordinates are used as given, without the snapping BuildingTool applies.
            var sx = args.X;
            var sy = args.Y;

            if (device != null)
            {
                // The candidates are free PathObjects on layer index 1, followed by every
                // building's sections. The first one containing the click is chosen.
                var buildings = manager.CurrentPage.ObjectsLayers[1].Objects.Where(o => o is BuildingObject);
                var sections = manager.CurrentPage.ObjectsLayers[1].Objects.Where(o => o is PathObject).ToList();

                foreach (var b in buildings)
                    sections.AddRange((b as BuildingObject).Sections);

                var section = sections.FirstOrDefault(s => s.CheckContains(new PointObject(sx, sy)));

                if (section != null)
                {
                    // The model is looked up by the zone's DeviceId and SectionId. If none
                    // matches, the click does nothing and the preview stays.
                    var sectionModel = manager.Sections.FirstOrDefault(s => s.DeviceId == CurrentZone.DeviceId && s.Id == CurrentZone.SectionId);

                    if (sectionModel != null)
                    {
                        // A model is added to a section only once, and ColorChanged is called only
                        // on that first addition.
                        if (!(section as PathObject).Models.Contains(sectionModel))
                        {
                            (section as PathObject).Models.Add(sectionModel);
                            (section as PathObject).ColorChanged(sectionModel);
                        }

                        (section as PathObject).ShowedZones.Add(CurrentZone);

                        // Inside a section, the device is taken off layer 2, and the zone stays in
                        // the section's ShowedZones. SetCurrent later looks for it there.
                        manager.CurrentPage.ObjectsLayers[2].Objects.Remove(device);
                        device.HideName = HideNames;
                        CurrentZone.ZoneObject = device;
                        CurrentZone.Pasted = true;
                        InitializeDevice(sx, sy);
                    }
                }
                else
                {
                    // Outside any section, the device stays on layer 2 as a free marker.
                    CurrentZone.ZoneObject = device;
                    device.HideName = HideNames;
                    CurrentZone.Pasted = true;

                    // Called without a zone, this ends the preview, so further clicks do nothing
                    // until SetCurrent runs again.
                    InitializeDevice(sx, sy);
                }
            }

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
            var sx = args.X;
            var sy = args.Y;

            // The device moves by its offset from the cursor, so its Position lands on the cursor.
            if (device != null)
                device.Move(sx - device.Position.X, sy - device.Position.Y);

            manager.Invalidate?.Invoke();
        }

        public void Reset()
        {
            // Only the preview is removed from the layer; the device field keeps its value.
            manager.CurrentPage.ObjectsLayers[2].Objects.Remove(device);

            manager.Invalidate?.Invoke();
        }

        public void RightDown(InputArgs args)
        {
        }

        public void RightUp(InputArgs args)
        {
        }

        public void OnSelectTool()
        {
        }
    }
}
