/*
 * Builds the scheme's drawable objects, path geometry pieces and device markers, each with an
 * identity Transform. The public isCounter field supplies Ids: every method that sets Id reads it
 * and then increments it, so Ids follow creation order on this instance. Substrates, device
 * objects, segments, geometries and figures get no Id from here. Composite builders call the
 * simpler ones, so one call can use up several Ids.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SchemeManager.Controls.Objects;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using SchemeManager.Models.InfoModels;
using SchemeManager.Models.StyleModels;
using LineSegment = SchemeManager.Controls.Objects.LineSegment;
using ArcSegment = SchemeManager.Controls.Objects.ArcSegment;
using PathGeometry = SchemeManager.Controls.Objects.PathGeometry;
using PathFigure = SchemeManager.Controls.Objects.PathFigure;

namespace SchemeManager.Services{
  public class ObjectsCreator{
    /// <summary>
    /// Next Id to hand out; it starts at 0 and each Id-assigning method post-increments it.
    /// </summary>
    public int isCounter;
    public ObjectsCreator(){}
    /// <summary>
    /// Puts both corners at (x, y), so the rectangle starts with zero width and height.
    /// </summary>
    public RectangleObject CreateRectangle(double x, double y, StyleBase style, bool isGrid = false){
      return CreateRectangle(x, y, x, y, style, isGrid);
    }
    public RectangleObject CreateRectangle(double x1, double y1, double x2, double y2, StyleBase style, bool isGrid = false){
      return new RectangleObject{
        Id = isCounter++,
        Transform = new Matrix(1,0,0,1,0,0),
        Style = style,
        TopLeft = new PointObject(x1,y1),
        BottomRight = new PointObject(x2,y2),
        IsGrid = isGrid
      };
    }
    /// <summary>
    /// Sizes the box from the measured text instead of leaving it at zero size. With TopLeft (10,
    /// 20) and formatted text 50 wide and 14 high, BottomRight becomes (60, 34). Only the inner
    /// call takes an Id.
    /// </summary>
    public TextObject CreateTextObject(double x, double y, string text, double fontSize = 12, bool sizeByDisplay = true){
      var element = CreateTextObject(x, y, x, y, text, fontSize, sizeByDisplay);
      var bounds = element.GetFormattedText();
      element.BottomRight.X = element.TopLeft.X + bounds.Width;
      element.BottomRight.Y = element.TopLeft.Y + bounds.Height;
      return element;
    }

    /// <summary>
    /// Uses the given corners as they are and does not measure the text.
    /// </summary>
    public TextObject CreateTextObject(double x1, double y1, double x2, double y2, string text, double fontSize = 12, bool sizeByDisplay = true){
      return new TextObject{
        Id = isCounter++,
        Transform = new Matrix(1,0,0,1,0,0),
        TopLeft = new PointObject(x1,y1),
        BottomRight = new PointObject(x2,y2),
        Text = text,
        FontSize = fontSize,
        SizeByDisplay = sizeByDisplay
      };
    }
    /// <summary>
    /// Object initializer members run in order, so with isCounter at 5 the tip gets Id 5, its frame
    /// 6 and its text 7. The frame starts with zero size at (x, y), while the text is sized from
    /// its content.
    /// </summary>
    public TipObject CreateTipObject(double x, double y, StyleBase frameStyle, string text, double textSize){
      return new TipObject{
        Id = isCounter++,
        Transform = new Matrix(1,0,0,1,0,0),
        Position = new PointObject(x,y),
        Frame = CreateRectangle(x, y, frameStyle),
        Text = CreateTextObject(x, y, text, textSize),
        Type = ObjectTypesEnum.Tip
      };
    }
    /// <summary>
    /// Builds the background image with a fixed style: fill from uint.MaxValue, stroke 0xFFD3D3D3
    /// and thickness 1. It sets no Id, so isCounter is left unchanged. The bitmap is wrapped in a
    /// new Avalonia Image control.
    /// </summary>
    public ImageObject CreateSubstrate(double leftX, double srartY, double rightX, double endY, Bitmap bitmap, string fileName, string path){
      var style = new StyleBase{Fill = ArgbColorModel.FromUInt32(uint.MaxValue),
                                Stroke = ArgbColorModel.FromUInt32(0xFFD3D3D3),
                                Thickness = 1.0};
      return new ImageObject{
        Transform = new Matrix(1,0,0,1,0,0),
        TopLeft = new PointObject(leftX,srartY),
        BottomRight = new PointObject(rightX,endY),
        Style = style,
        FileName = fileName,
        Path = path,
        IsSubstrate = true,
        Image = new Image{Source = bitmap}
      };
    }
    /// <summary>
    /// DefaultColor is read from style.Fill here, so a null style throws before any object is
    /// returned.
    /// </summary>
    public PathObject CreatePathObject(StyleBase style, IPathGeometry geometry, bool isFilled = true, bool isStroked = true){
      return new PathObject()
      {
        Id = isCounter++,
        Style = style,
        Transform = new Matrix(1,0,0,1,0,0),
        Geometry = geometry,
        IsStroked = isStroked,
        IsFilled = isFilled,
        DefaultColor = style.Fill
      };
    }
    /// <summary>
    /// Puts start and end at the same point, giving a wall of zero length with the given width.
    /// </summary>
    public WallObject CreateWall(double x, double y, double width, StyleBase style){
      return CreateWall(x, y, x, y, width, style);
    }
    public WallObject CreateWall(double x1, double y1, double x2, double y2, double width, StyleBase style){
      return new WallObject()
      {
        Id = isCounter++,
        Transform = new Matrix(1,0,0,1,0,0),
        Style = style,
        Type = ObjectTypesEnum.Wall,
        StartPoint = new PointObject(x1, y1),
        EndPoint = new PointObject(x2, y2),
        Width = width
      };
    }
    /// <summary>
    /// Passes this creator into the room's constructor and begins the room with only a start point
    /// and an empty wall list.
    /// </summary>
    public RoomObject CreateRoom(double x, double y, StyleBase style, double wallWidth){
      return new RoomObject(this)
      {
        Id = isCounter++,
        Type = ObjectTypesEnum.Room,
        Transform = new Matrix(1,0,0,1,0,0),
        Style = style,
        StartPoint = new PointObject(x, y),
        Walls = new List<WallObject>(),
        WallWidth = wallWidth
      };
    }
    /// <summary>
    /// Like the room, the building receives this creator, and its walls start as an empty
    /// ObservableCollection.
    /// </summary>
    public BuildingObject CreateBuilding(StyleBase style, StyleBase sectionsStyle){
      return new BuildingObject(this){
        Id = isCounter++,
        Type = ObjectTypesEnum.Building,
        Transform = new Matrix(1,0,0,1,0,0),
        Walls = new ObservableCollection<WallObject>(),
        Style = style,
        SectionsStyle = sectionsStyle
      };

    }
    /// <summary>
    /// The window takes an Id and records the wall as Parent but gets no position of its own here.
    /// </summary>
    public WindowObject CreateWindow(WallObject wall, StyleBase style){
      return new WindowObject{Id = isCounter++,
                Transform = new Matrix(1,0,0,1,0,0),
                Style = style,
                Parent = wall};
    }
    /// <summary>
    /// The door is built like the window, and openRight is stored as RightSide.
    /// </summary>
    public DoorObject CreateDoor(bool openRight, WallObject wall, StyleBase style){
      return new DoorObject{Id = isCounter++,
        Transform = new Matrix(1,0,0,1,0,0),
        RightSide = openRight,
        Style = style,
        Parent = wall};

    }
    public LineSegment CreateLineSegment(PointObject point){
      return new LineSegment(point);
    }
    public LineSegment CreateLineSegment(PointObject point, bool isStroked){
      return new LineSegment(point, isStroked);
    }
    /// <summary>
    /// The arc is stroked unless isStroked is passed as false.
    /// </summary>
    public ArcSegment CreateArcSegment(PointObject point, double width, double height, double rotationalAngle, bool isLargeArc, bool isStroked = true){
      return new ArcSegment()
      {
        Point = point,
        Width = width,
        Height = height,
        RotationAngle = rotationalAngle,
        IsLargeArc = isLargeArc,
        IsStroked = isStroked
      };
    }
    /// <summary>
    /// FillRule falls back to EvenOdd when no rule is given.
    /// </summary>
    public IPathGeometry CreatePathGeometry(ObservableCollection<IPathFigure> figures, FillRule fillRule = FillRule.EvenOdd){
      return new PathGeometry()
      {
        Figures = figures,
        FillRule = fillRule
      };
    }
    /// <summary>
    /// Each figure gets its own empty segment collection, so segments are added after creation;
    /// filled and closed both default to false.
    /// </summary>
    public IPathFigure CreatePathFigure(PointObject startPoint, bool isFilled = false, bool isClosed = false){
      return new PathFigure()
      {
        StartPoint = startPoint,
        Segments = new ObservableCollection<IPathSegment>(),
        IsFilled = isFilled,
        IsClosed = isClosed
      };
    }

    /// <summary>
    /// The context receives this creator together with the geometry.
    /// </summary>
    public PathGeometryContext CreateGeometryContext(IPathGeometry geometry){
      return new PathGeometryContext(this, geometry);

    }
    /// <summary>
    /// Places the name label in a 40 by 20 box above the position: at (100, 100) it spans (80, 70)
    /// to (120, 90). The device gets no Id, but the label takes one, and model.Name is read, so a
    /// null model throws.
    /// </summary>
    public DeviceObject CreateDeviceObject(PointObject posistion, ZoneModel model){
      // Only this overload sets ImagePath; the other overload supplies a drawn Path, a Frame and a
      // Size instead.
      var imagePath = "Assets/sensor.png";
      return new DeviceObject()
      {
        Transform = new Matrix(1,0,0,1,0,0),
        Position = posistion,
        ImagePath = imagePath,
        NameLabel = CreateTextObject( posistion.X-20, posistion.Y-30, posistion.X+20, posistion.Y-10, model.Name),
        Model = model
      };
    }
    /// <summary>
    /// The frame and path are stored as passed, and the label box is computed the same way as in
    /// the other overload.
    /// </summary>
    public DeviceObject CreateDeviceObject(PointObject posistion, ZoneModel model, RectangleObject frame, PathObject path, float size){
      return new DeviceObject()
      {
        Transform = new Matrix(1,0,0,1,0,0),
        Position = posistion,
        Path = path,
        Frame = frame,
        NameLabel = CreateTextObject( posistion.X-20, posistion.Y-30, posistion.X+20, posistion.Y-10, model.Name),
        Model = model,
        Size = size
      };
    }
  }
}
