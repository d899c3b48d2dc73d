/*
 * Represents a device placed on a scheme: a position with a surrounding frame, a device path drawn
 * inside it and a name label, tied to a ZoneModel whose state sets its colour. Setting Position
 * places the label and frame around the point. SelectedSize rebuilds the path and frame through
 * the Manager's ObjectsCreator and passes the size on to the other selected devices. State and
 * colour events from the model update StateColorString and the frame fill, and the Alarm,
 * Sabotage, Fault and Attention states also ask the manager to focus this device. Drawing, moving
 * and SVG export combine frame, path and label.
 */
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using SchemeManager.Models.InfoModels;
using SchemeManager.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Timers;

namespace SchemeManager.Controls.Objects
{
    public class DeviceObject : ObjectBase
    {
        /// <summary>
        /// The setter changes the existing label and frame corner points in place. The label box
        /// sits above the point, and the frame half-width is 7.5 × Size, with a Size of 0 treated
        /// as 1. Example: at (100, 50) with Size 0.5 the frame spans X 96.25–103.75 and Y
        /// 46.25–53.75, and the label spans X 80–120 and Y 20–40.
        /// </summary>
        private PointObject position;
        public PointObject Position
        {
            get { return position; }
            set
            {
                Set(ref position, value);
                var size = this.Size == 0 ? 1 : this.Size;
                if(NameLabel != null)
                {
                    NameLabel.TopLeft.X = value.X - 20;
                    NameLabel.TopLeft.Y = value.Y - 30;
                    NameLabel.BottomRight.X = value.X + 20;
                    NameLabel.BottomRight.Y = value.Y - 10;
                }
                if(Frame != null)
                {
                    Frame.TopLeft.X = value.X - 7.5 * size;
                    Frame.TopLeft.Y = value.Y - 7.5 * size;
                    Frame.BottomRight.X = value.X + 7.5 * size;
                    Frame.BottomRight.Y = value.Y + 7.5 * size;
                }
            }
        }

        /// <summary>
        /// The value is read as a relative URI; the bitmap is loaded only when that names an
        /// existing file, otherwise Image keeps its previous value.
        /// </summary>
        private string imagePath;
        public string ImagePath
        {
            get { return imagePath; }
            set
            {
                Set(ref imagePath, value);
                Uri uri = new Uri(value, UriKind.Relative);
                if (File.Exists(uri.OriginalString))
                    Image = new Avalonia.Media.Imaging.Bitmap(value);
            }
        }

        /// <summary>
        /// The setter detaches the colour and state handlers from the old model and attaches them
        /// to the new one, so only the current model drives this device. It then applies the new
        /// model's state colour through SetColorByState.
        /// </summary>
        private ZoneModel model;
        public ZoneModel Model
        {
            get { return model; }
            set
            {
                if (value == null)
                {
                    if (model != null)
                    {
                        model.OnColorChanged -= ColorChanged;
                        model.OnStateChanged -= StateChanged;
                    }
                }
                else
                {
                    if (model != null)
                    {
                        model.OnColorChanged -= ColorChanged;
                        model.OnStateChanged -= StateChanged;
                    }
                    value.OnColorChanged += ColorChanged;
                    value.OnStateChanged += StateChanged;
                }

                Set(ref model, value);
                if(value != null)
                    value.SetColorByState();
            }
        }

        private Avalonia.Media.Imaging.Bitmap image;
        public Avalonia.Media.Imaging.Bitmap Image
        {
            get { return image; }
            set { Set(ref image, value); }
        }

        private TextObject nameLabel;

        public TextObject NameLabel
        {
            get { return nameLabel; }
            set { Set(ref nameLabel, value); }
        }

        private double offsetX;
        public double OffsetX
        {
            get { return offsetX; }
            set { Set(ref offsetX, value); }
        }

        private double offsetY;
        public double OffsetY
        {
            get { return offsetY; }
            set { Set(ref offsetY, value); }
        }

        private ZoneTypesEnum deviceType;
        public ZoneTypesEnum DeviceType
        {
            get { return deviceType; }
            set { Set(ref deviceType, value); }
        }

        private PathObject path;

        public PathObject Path
        {
            get { return path; }
            set { Set(ref path, value); }
        }

        private RectangleObject frame;

        public RectangleObject Frame
        {
            get { return frame; }
            set { Set(ref frame, value); }
        }

        /// <summary>
        /// Scale factor for the frame, the hit radius in CheckContains and the device path.
        /// </summary>
        private float size;

        public float Size
        {
            get { return size; }
            set { Set(ref size, value); }
        }

        private float selectedSize;

        /// <summary>
        /// The getter returns Size. Setting it stores Size, rebuilds this device, then gives every
        /// other selected device the same size; manager must be set.
        /// </summary>
        public float SelectedSize
        {
            get { return Size; }
            set {
                this.Size = value;
                ChangeSize();
                if (manager.CurrentPage?.SelectedObjects != null)
                {
                    foreach (var item in manager.CurrentPage.SelectedObjects.Where(s => s is DeviceObject && s != this))
                    {
                        (item as DeviceObject).Size = value;
                        (item as DeviceObject).ChangeSize();
                    }
                }

                Set(ref selectedSize, value);
            }
        }


        /// <summary>
        /// Size choices offered for SelectedSize; a new list is built on each read.
        /// </summary>
        public List<float> AvalableSizes => new List<float>() { 0.25f, 0.5f, 1, 1.25f, 1.5f };

        private bool hideName;

        public bool HideName
        {
            get { return hideName; }
            // A change asks the manager, when present, to redraw.
            set { Set(ref hideName, value); manager?.Invalidate?.Invoke(); }
        }

        /// <summary>
        /// Owning manager. ChangeSize, SelectedSize and HideNameToggled dereference it, and it
        /// supplies focus handling and the default device style for SVG.
        /// </summary>
        public Manager manager;
        /// <summary>
        /// blink is the phase of the flashing toggled by Timer_Elapsed; colorCache holds the last
        /// colour set by an alarm-type state, which the non-flash phase restores.
        /// </summary>
        public bool blink;
        public string colorCache;

        /// <summary>
        /// Copies this device's HideName onto every other selected device.
        /// </summary>
        public void HideNameToggled() {
            if (manager.CurrentPage?.SelectedObjects != null)
            {
                foreach (var item in manager.CurrentPage.SelectedObjects.Where(s => s is DeviceObject && s != this))
                {
                    (item as DeviceObject).HideName = this.HideName;
                }
            }
        }

        /// <summary>
        /// Rebuilds the device path and the frame centred on Position with half-width 7.5 ×
        /// SelectedSize, keeping the current frame and path styles. Example: a size of 1.5 gives a
        /// half-width of 11.25. Frame and Path must already exist.
        /// </summary>
        public void ChangeSize()
        {
            float standartSize = 7.5f * SelectedSize;
            Path = CreateStandartDevicePath(Position.X - standartSize, Position.Y - standartSize);
            Frame = manager.ObjectsCreator.CreateRectangle(
                    Position.X - standartSize,
                    Position.Y - standartSize,
                    Position.X + standartSize,
                    Position.Y + standartSize,
                    Frame.Style,
                    false);
            manager?.Invalidate?.Invoke();
        }

        /// <summary>
        /// Sets the model's state colour for each state. Alarm, Sabotage, Fault and Attention also
        /// store that colour in colorCache and ask the manager to focus this device. Arming,
        /// Control, Power, Communication and None reset blink to false.
        /// </summary>
        private void StateChanged(States newState)
        {
            switch (newState)
            {
                case States.Alarm:
                    Model.StateColorString = "#55FF6666";
                    colorCache = "#55FF6666";
                    manager?.SetObjectOnFocus(this);
                    break;
                case States.Sabotage:
                    Model.StateColorString = "#55FFAC30";
                    colorCache = "#55FFAC30";
                    manager?.SetObjectOnFocus(this);
                    break;
                case States.Fault:
                    Model.StateColorString = "#55FF88FF";
                    colorCache = "#55FF88FF";
                    manager?.SetObjectOnFocus(this);
                    break;
                case States.Attention:
                    Model.StateColorString = "#55FF9999";
                    colorCache = "#55FF9999";
                    manager?.SetObjectOnFocus(this);
                    break;
                case States.Arming:
                    Model.StateColorString = "#5599FF99";
                    blink = false;
                    break;
                case States.Control:
                    Model.StateColorString = "#55E8E88B";
                    blink = false;
                    break;
                case States.Power:
                    Model.StateColorString = "#55D6D6D6";
                    blink = false;
                    break;
                case States.Communication:
                    Model.StateColorString = "#55CCCCFF";
                    blink = false;
                    break;
                case States.None:
                    Model.StateColorString = "#ffffffff";
                    blink = false;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds a new geometry, fills it through PathConsts.MakeDevicePath for the Default type
        /// starting at (sx, sy) and scaled by Size, and styles it like the current Path.
        /// </summary>
        private PathObject CreateStandartDevicePath(double sx, double sy)
        {
            var geo = manager.ObjectsCreator.CreatePathGeometry(new ObservableCollection<IPathFigure>());
            PathConsts.MakeDevicePath(manager.ObjectsCreator.CreateGeometryContext(geo), ZoneTypesEnum.Default, sx, sy, Size);

            return manager.ObjectsCreator.CreatePathObject(Path.Style, geo, true, true);
        }

        public DeviceObject()
        {
            // Only the type is set here; Position, Frame, NameLabel, Path, Model and manager stay
            // unset until assigned.
            Type = ObjectTypesEnum.Device;
        }

        /// <summary>
        /// Model colour-event handler: copies the model's StateColor into the frame fill.
        /// </summary>
        public void ColorChanged()
        {
            Frame.Style.Fill = Model.StateColor;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Each tick flips blink and alternates the model colour between a fixed flash value
            // and colorCache.
            blink = !blink;
            if(blink)
            {
                Model.StateColorString = "#FFFFFFFF";
            }
            else
            {
                Model.StateColorString = colorCache;
            }
        }

        public override void Draw(object dc, Painter painter, double dx, double dy)
        {
            // The painter draws the device itself, then the frame, the path if present, and the
            // label unless HideName is set, all within one transform.
            var state = BeginTransform(dc, painter);

            painter.Draw(dc, this, dx, dy);

            Frame.Draw(dc, painter, dx, dy);

            if (Path != null)
            {
                Path.Draw(dc, painter, dx, dy);
            }

            if (!HideName)
                NameLabel.Draw(dc, painter, dx, dy);

            EndTransform(dc, painter, state);
        }

        public override object Copy() { throw new NotImplementedException(); }

        /// <summary>
        /// A device has a single point, its Position.
        /// </summary>
        public override IEnumerable<PointObject> GetPoints()
        {
            yield return Position;
        }

        public override bool CheckContains(PointObject point)
        {
            // A hit when the point lies within 7.5 × Size of Position by IsPointsEqual; a Size of
            // 0 gives zero tolerance.
            return PointObject.IsPointsEqual(Position, point, 7.5 * Size);
        }

        /// <summary>
        /// Shifts frame, path, position and label by the same offset, so their relative layout is
        /// kept without going through the Position setter.
        /// </summary>
        public override void Move(double dx, double dy)
        {
            Frame.Move(dx, dy);
            if (Path != null)
            {
                Path.Move(dx, dy);
            }
            Position.Move(dx, dy);
            NameLabel.Move(dx, dy);
        }

        public override string ToSvgString()
        {
            // Exported only while the model is marked pasted, otherwise an empty string. The name
            // is XML-escaped and the type is written as its integer value. The frame uses the
            // manager's default device style when a manager is set.
            if (Model.Pasted)
            {
                string result = String.Format("<g class=\"zone\" id=\"{0}\" device_id=\"{1}\" name=\"{2}\" hide_name=\"{3}\" type=\"{4}\" size=\"{5}\">",
                    Model.Id,
                    Model.DeviceId,
                    System.Security.SecurityElement.Escape(Model.Name),
                    HideName,
                    (int)DeviceType,
                    Size);

                if (manager != null)
                {
                    result += Frame.ToSvgString(manager.deviceDefaultStyle);
                }
                else
                {
                    result += Frame.ToSvgString();
                }

                result += NameLabel.ToSvgString();
                result += "</g>";

                return result;
            }

            return "";
        }
    }
}
