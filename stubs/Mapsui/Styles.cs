// Stand-in for Mapsui (not served here): the styles features are drawn with, and the registry of the
// bitmaps image styles name by id.
using System.Collections.Generic;
using System.IO;
using Avalonia.Media.Imaging;

namespace Mapsui.Styles
{
    public interface IStyle
    {
    }

    public class Color
    {
        public Color(int r, int g, int b, int a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public static Color Red { get; } = new Color(255, 0, 0, 255);

        public int R { get; }
        public int G { get; }
        public int B { get; }
        public int A { get; }
    }

    public class Pen
    {
        public Pen(Color color, double width)
        {
            Color = color;
            Width = width;
        }

        public Color Color { get; }
        public double Width { get; }
    }

    // The callers only clear a style's Fill.
    public class Brush
    {
    }

    public class Offset
    {
        public Offset(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public enum UnitType
    {
        Pixel
    }

    /// <summary>
    /// Line, Outline and Fill start null here, while Mapsui's VectorStyle starts with a black line
    /// pen, a gray outline and a white fill, so MapControl draws no line for a style whose Line was
    /// never set.
    /// </summary>
    public class VectorStyle : IStyle
    {
        public Pen Line { get; set; }
        public Pen Outline { get; set; }
        public Brush Fill { get; set; }
    }

    public class ImageStyle : VectorStyle
    {
        public UnitType UnitType { get; set; }
        public double SymbolScale { get; set; } = 1;
        public double SymbolRotation { get; set; }
        public int BitmapId { get; set; }
    }

    public class LabelStyle : IStyle
    {
        public Offset Offset { get; set; }
        public string LabelColumn { get; set; }
        public string Text { get; set; }
        public Color ForeColor { get; set; }
        public bool CollisionDetection { get; set; }
    }

    public class BitmapRegistry
    {
        private readonly List<object> bitmaps = new List<object>();

        public static BitmapRegistry Instance { get; } = new BitmapRegistry();

        public int Register(Stream bitmapData)
        {
            lock (bitmaps)
            {
                bitmaps.Add(bitmapData);
                return bitmaps.Count - 1;
            }
        }

        // Decoded on first drawing, on the UI thread; null when a caller registered no stream.
        internal Bitmap Get(int id)
        {
            lock (bitmaps)
            {
                if (bitmaps[id] is Stream stream)
                    bitmaps[id] = new Bitmap(stream);
                return bitmaps[id] as Bitmap;
            }
        }
    }
}
