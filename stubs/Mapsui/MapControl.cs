// Stand-in for Mapsui.Avalonia's MapControl (not served here): no map renderer, a plain Avalonia control that
// draws the features of its map's layers at their places in the navigator's view (lines with their pens,
// points with their bitmaps, or a dot, and their labels), pans on drag and zooms on the wheel. Tile layers are
// not drawn. The map's Home view is taken before the first drawing unless the view was already set.
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Mapsui.Geometries;
using Mapsui.Layers;
using Mapsui.Providers;
using Mapsui.Styles;
using APoint = Avalonia.Point;
using MPoint = Mapsui.Geometries.Point;

namespace Mapsui.UI.Avalonia
{
    public class MapInfo
    {
        public MPoint WorldPosition { get; set; }
    }

    public class MapControl : Control
    {
        private APoint? dragged;

        public MapControl()
        {
            Navigator = new Navigator(RefreshData);
            ClipToBounds = true;
        }

        public Map Map { get; set; } = new Map();
        public Navigator Navigator { get; }

        public void RefreshData()
        {
            Dispatcher.UIThread.Post(InvalidateVisual);
        }

        /// <summary>
        /// Only the world position is computed; Mapsui's GetMapInfo also looks up the feature and
        /// layer under the point, which this stub never does.
        /// </summary>
        public MapInfo GetMapInfo(MPoint screenPosition)
        {
            double resolution = Navigator.Resolution;
            return new MapInfo
            {
                WorldPosition = new MPoint(Navigator.Center.X + (screenPosition.X - Bounds.Width / 2) * resolution,
                    Navigator.Center.Y - (screenPosition.Y - Bounds.Height / 2) * resolution)
            };
        }

        public override void Render(DrawingContext context)
        {
            // The background is always beige here, where Mapsui fills it with the map's BackColor.
            context.FillRectangle(new SolidColorBrush(Colors.Beige), new Rect(Bounds.Size));
            if (!Navigator.Navigated)
                Map.Home?.Invoke(Navigator);
            // Only each feature's own styles are drawn; a layer's style, which Mapsui also applies
            // to its features, plays no part here.
            foreach (Layer layer in Map.Layers.OfType<Layer>().ToList())
            {
                foreach (Feature feature in layer.DataSource.Features)
                {
                    if (feature.Geometry is LineString line)
                        foreach (VectorStyle style in feature.Styles.OfType<VectorStyle>().Where(s => s.Line != null))
                            for (int i = 1; i < line.Vertices.Count; i++)
                                context.DrawLine(new global::Avalonia.Media.Pen(ToBrush(style.Line.Color), style.Line.Width),
                                    ToScreen(line.Vertices[i - 1]), ToScreen(line.Vertices[i]));
                    if (feature.Geometry is MPoint point)
                        DrawPoint(context, feature, ToScreen(point));
                }
            }
        }

        private void DrawPoint(DrawingContext context, Feature feature, APoint at)
        {
            foreach (IStyle style in feature.Styles)
            {
                if (style is ImageStyle image)
                {
                    Bitmap bitmap = BitmapRegistry.Instance.Get(image.BitmapId);
                    if (bitmap == null)
                    {
                        context.DrawEllipse(Brushes.Red, new global::Avalonia.Media.Pen(Brushes.Black), at, 6, 6);
                        continue;
                    }
                    Size size = bitmap.Size * image.SymbolScale;
                    Matrix rotation = Matrix.CreateTranslation(-at.X, -at.Y) * Matrix.CreateRotation(Matrix.ToRadians(image.SymbolRotation))
                        * Matrix.CreateTranslation(at.X, at.Y);
                    using (context.PushTransform(rotation))
                        context.DrawImage(bitmap, new Rect(at.X - size.Width / 2, at.Y - size.Height / 2, size.Width, size.Height));
                }
                else if (style is LabelStyle label)
                {
                    string text = label.LabelColumn != null ? feature[label.LabelColumn]?.ToString() : label.Text;
                    var formatted = new FormattedText(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        Typeface.Default, 12, ToBrush(label.ForeColor));
                    context.DrawText(formatted, new APoint(at.X + label.Offset.X - formatted.Width / 2, at.Y + label.Offset.Y));
                }
            }
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            dragged = e.GetPosition(this);
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (dragged == null)
                return;
            APoint position = e.GetPosition(this);
            double resolution = Navigator.Resolution;
            Navigator.CenterOn(new MPoint(Navigator.Center.X - (position.X - dragged.Value.X) * resolution,
                Navigator.Center.Y + (position.Y - dragged.Value.Y) * resolution));
            dragged = position;
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            dragged = null;
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            // Each wheel step halves or doubles the resolution without passing the pointer
            // position, whereas Mapsui zooms toward the pointer.
            Navigator.ZoomTo(Navigator.Resolution * (e.Delta.Y > 0 ? 0.5 : 2));
        }

        private APoint ToScreen(MPoint world)
        {
            return new APoint(Bounds.Width / 2 + (world.X - Navigator.Center.X) / Navigator.Resolution,
                Bounds.Height / 2 - (world.Y - Navigator.Center.Y) / Navigator.Resolution);
        }

        private static IBrush ToBrush(Styles.Color color)
        {
            return new SolidColorBrush(global::Avalonia.Media.Color.FromArgb((byte)color.A, (byte)color.R, (byte)color.G, (byte)color.B));
        }
    }
}
