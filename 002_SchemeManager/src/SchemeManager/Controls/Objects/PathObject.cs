/*
 * Editable path shape that can be tied to SectionModel entries and colours itself by their state.
 * The CollectionChanged handler on Models subscribes to each added section's colour and state
 * events and unsubscribes removed ones, then picks the section with the lowest State value and
 * copies its StateColor into Style.Fill. Alarm-like states ask the Manager to focus this object.
 * ShapeChanged prunes zones and sections left outside an edited outline, CheckContains uses
 * winding angles over the unique vertices, and SVG export can wrap the path with section ids and
 * shown zones.
 */
using Avalonia;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using SchemeManager.Models.InfoModels;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SchemeManager.Controls.Objects
{
    public class PathObject : ObjectBase, IPathObject
    {
        private IPathGeometry geometry;
        private SectionModel activeModel;
        private ObservableCollection<SectionModel> models;
        public Manager manager;
        public bool addingSegmentsMode = false;
        public IPathGeometry Geometry { get => geometry; set => this.Set(ref geometry, value); }

        public override object Copy() { throw new NotImplementedException(); }
        public SectionModel ActiveModel { get => activeModel; set => this.Set(ref activeModel, value); }

        public ObservableCollection<SectionModel> Models
        {
            get => models;
            // On assigning null, handlers are detached before Clear, because the Reset event
            // raised by Clear carries no old items; that Reset still reaches
            // Models_CollectionChanged and resets the fill. Items already in a newly assigned
            // collection are not subscribed here; only later additions are.
            set
            {
                if (models != null)
                {
                    if (value == null)
                    {
                        DetachAll();
                        models.Clear();
                    }
                    models.CollectionChanged -= Models_CollectionChanged;
                }
                
                if (value != null)
                {
                    value.CollectionChanged += Models_CollectionChanged;
                }
                this.Set(ref models, value);
            }
        }
        public List<SectionModel> Sections
        {
            get => manager?.Sections;
        }
        /// <summary>
        /// Replaces every section with the given one: detach, then Clear (whose Reset sets the
        /// fallback fill), then Add, which subscribes the new section and recomputes the active
        /// one.
        /// </summary>
        public SectionModel Model { get => Models.FirstOrDefault(); set { DetachAll(); this.Models.Clear(); this.Models.Add(value); Notify("Model"); } }

        private void DetachAll()
        {
            foreach (var item in models)
            {
                item.OnColorChanged -= ColorChanged;
                item.OnStateChanged -= StateChanged;
            }
        }
        public List<ZoneModel> ShowedZones { get; set; }
        public ArgbColorModel DefaultColor { get; set; }

        /// <summary>
        /// Alarm, Sabotage, Fault and Attention each focus this object through manager, so manager
        /// must be set; every state change then re-runs FindActive.
        /// </summary>
        private void StateChanged(SectionModel sender, States newState)
        {
            switch (newState)
            {
                case States.Alarm:
                    manager.SetObjectOnFocus(this);
                    break;
                case States.Sabotage:
                    manager.SetObjectOnFocus(this);
                    break;
                case States.Fault:
                    manager.SetObjectOnFocus(this);
                    break;
                case States.Attention:
                    manager.SetObjectOnFocus(this);
                    break;
                default:
                    break;
            }
            
            FindActive();
        }
        public void AddPoint()
        {
            addingSegmentsMode = true;
        }
        /// <summary>
        /// Chooses the section with the smallest State value; the strict comparison keeps the
        /// earliest section on ties. Requires a non-null Style, whose Fill is overwritten with the
        /// winner's StateColor. Does nothing when Models is empty.
        /// </summary>
        public void FindActive()
        {
            var activeSection = Models.FirstOrDefault();
            if (activeSection != null)
            {
                States minState = activeSection.State;
                if (Models.Count() > 1)
                {
                    foreach (var section in Models)
                    {
                        if (section.State < minState)
                        {
                            minState = section.State;
                            activeSection = section;
                        }
                    }
                }
                Style.Fill = activeSection.StateColor;
                ActiveModel = activeSection;
            }
        }

        public void ColorChanged(SectionModel sender)
        {
            if (ActiveModel == sender)
            {
                Style.Fill = ActiveModel.StateColor;
            }
        }

        /// <summary>
        /// Models is assigned through its property so the handler is attached from the start; Style
        /// is not created here and must be set before sections are added.
        /// </summary>
        public PathObject()
        {
            Type = ObjectTypesEnum.Path;
            Models = new ObservableCollection<SectionModel>();
            ShowedZones = new List<ZoneModel>();
        }

        private void Models_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // SetState runs after subscribing, so any colour or state event it raises already
            // reaches this object.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (var item in e.NewItems)
                {
                    (item as SectionModel).OnColorChanged += ColorChanged;
                    (item as SectionModel).OnStateChanged += StateChanged;
                    (item as SectionModel).SetState();
                }
            }
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                foreach (var item in e.OldItems)
                {
                    (item as SectionModel).OnColorChanged -= ColorChanged;
                    (item as SectionModel).OnStateChanged -= StateChanged;
                }
            }
            // Runs for every action, including Reset: no sections leaves ActiveModel null with a
            // fixed fallback fill; otherwise the active section is chosen again.
            if (Models.Count == 0)
            {
                ActiveModel = null;
                this.Style.Fill = ArgbColorModel.FromUInt32(0x7070FFFF);
            }
            else
            {
                FindActive();
            }
        }

        public void SetDefaultColor()
        {
            Style.Fill = DefaultColor;
        }

        /// <summary>
        /// Only with sections attached: each shown zone whose object now lies outside the outline
        /// is removed and cleared, and when no other shown zone shares its SectionId and DeviceId,
        /// the matching section leaves Models. The ToList snapshot allows removing from ShowedZones
        /// during the loop.
        /// </summary>
        public void ShapeChanged()
        {
            if (Models != null && Models.Count > 0)
            {
                foreach (var zone in ShowedZones.Where(z => z.ZoneObject != null && !CheckContains(z.ZoneObject.Position)).ToList())
                {
                    ShowedZones.Remove(zone);

                    zone.Pasted = false;
                    zone.ZoneObject = null;

                    if (ShowedZones.Where(sz => sz.SectionId == zone.SectionId && sz.DeviceId == zone.DeviceId && sz != zone).Count() == 0)
                    {
                        var section = Models.FirstOrDefault(m => m.Id == zone.SectionId && m.DeviceId == zone.DeviceId);
                        Models.Remove(section);
                    }
                }
            }
        }

        public override void Draw(object dc, Painter painter, double dx, double dy)
        {
            object state = BeginTransform(dc, painter);
            painter.Draw(dc, this, dx, dy);
            if (painter.Manager.CurrentPage.SelectedObject == this && Type != Enums.ObjectTypesEnum.Section)
                foreach (var point in GetPoints())
                {
                    point.Draw(dc, painter, dx, dy);
                }
            EndTransform(dc, painter, state);
        }

        public override IEnumerable<PointObject> GetPoints()
        {
            return Geometry.Figures.SelectMany(f => f.GetPoints());
        }

        /// <summary>
        /// Deduplicates vertices within 0.01 on both axes, keeping first-seen order. If more than
        /// two remain and the last raw vertex equals the first, one extra edge wraps back to the
        /// start via i % l.Count. Dividing the summed signed angles by 2π gives a winding count: 1
        /// inside a closed outline, 0 outside.
        /// </summary>
        public override bool CheckContains(PointObject point)
        {
            double angle = 0d;
            var l = new List<PointObject>();
            foreach (var pnt in GetPoints())
            {
                if (l.FirstOrDefault(p => Math.Abs(p.X - pnt.X) < 0.01 && Math.Abs(p.Y - pnt.Y) < 0.01) == null)
                {
                    l.Add(pnt);
                }
            }
            var lastPnt = GetPoints().LastOrDefault();
            int n = l.Count > 2 && Math.Abs(lastPnt.X - l[0].X) < 0.01 && Math.Abs(lastPnt.Y - l[0].Y) < 0.01 ? l.Count + 1 : l.Count;
            for (int i = 1; i < n; i++)
            {
                Vector a = new Vector(l[i - 1].X - point.X, l[i - 1].Y - point.Y);
                Vector b = new Vector(l[i % l.Count].X - point.X, l[i % l.Count].Y - point.Y);
                var matrix = new Matrix(a.X, a.Y, b.X, b.Y, 0, 0);
                var determinant = matrix.GetDeterminant();

                double ang = Math.Acos(a * b / (a.Length * b.Length)) * Math.Sign(matrix.GetDeterminant());
                angle = angle + ang;
            }
            angle = Math.Abs(1 / (2 * Math.PI) * angle);
            // A two-point shape, or one passing the collinearity test, gets 0.018 added before
            // rounding. For (0,0)–(100,0) and point (50,1) the angle is about 3.10 rad, 0.494 of a
            // turn, which rounds to 0 alone; with the nudge it becomes 0.512 and rounds to 1, so
            // points hugging the segment count as inside.
            if (l != null && l.Count > 1)
            {
                bool lineCheck = true;
                if (l.Count > 2)
                {
                    PointObject first = l.First();
                    PointObject last = l.Last();
                    // lineCheck survives only if every interior point matches the first or last X,
                    // matches the first or last Y, and has equal relative offsets along X and Y.
                    for (int i = 1; i < l.Count - 1; i++)
                    {
                        if ((l[i].X != first.X && l[i].X != last.X) || (l[i].Y != first.Y && l[i].Y != last.Y) ||
                            (l[i].X - first.X) / (last.X - first.X) != (l[i].Y - first.Y) / (last.Y - first.Y))
                        {
                            lineCheck = false;
                        }
                    }
                }
                if (l.Count <= 2 || lineCheck) angle = angle + 0.018;
            }
            angle = Math.Round(angle);
            return angle != 0d;
        }
        public override void Move(double dx, double dy)
        {
            foreach (var item in Geometry.Figures)
            {
                item.StartPoint.Move(dx, dy);
                foreach (var seg in item.Segments)
                {
                    seg.Move(dx, dy);
                }
            }
        }
        
        /// <summary>
        /// With section true, wraps the path in a group whose id, device_id and name attributes
        /// list the models joined by |, so Ids 3 and 7 give id="3|7"; an unnamed section becomes
        /// section_ followed by its Id. Each shown zone's markup follows, so every shown zone needs
        /// a ZoneObject. Otherwise emits a plain path with Style.
        /// </summary>
        public string ToSvgString(bool section)
        {
            if (section)
            {
                string svgMarkup = "<g class=\"section\" ";
                if (Models != null && Models.Count() >0)
                {
                    string ids = "";
                    string deviceIds = "";
                    string titles = "";
                    for (int i = 0; i < Models.Count; i++)
                    {
                        var item = Models[i];
                        ids += $"{item.Id}{(i < Models.Count() - 1 ? "|" : "")}";
                        deviceIds += $"{item.DeviceId}{(i < Models.Count() - 1 ? "|" : "")}";
                        titles += (string.IsNullOrEmpty(item.Name) ? $"section_{item.Id}" : item.Name) + (i < Models.Count() - 1 ? "|" : "");
                    }
                    svgMarkup += $"id=\"{ids}\" device_id=\"{deviceIds}\" name=\"{titles}\"";
                }
                svgMarkup += ">";
                svgMarkup += ToSvgString();
                foreach (var zone in ShowedZones)
                {
                    svgMarkup += zone.ZoneObject.ToSvgString();
                }
                svgMarkup += "</g>";
                return svgMarkup;
            }
            else return $"<path d=\"{geometry.ToSvgString()}\" {Style.ToSvgString()}/>";
        }

        /// <summary>
        /// For Section types the fill is DefaultColor rather than the state colour put into Style
        /// by FindActive and ColorChanged; stroke and thickness are kept.
        /// </summary>
        public override string ToSvgString()
        {
            StyleBase tmpStyle = Style;
            if (Type == ObjectTypesEnum.Section)
            {
                tmpStyle = new StyleBase()
                {
                    Stroke = Style.Stroke,
                    Thickness = Style.Thickness,
                    Fill = DefaultColor,
                };
            }
            return $"<path d=\"{geometry.ToSvgString()}\" {tmpStyle.ToSvgString()} />";
        }

    }
}
