/*
 * Holds a colour as four byte channels. FromUInt32 reads alpha from the top byte, followed by red,
 * green and blue, and Parse goes through Avalonia's Color parsing into that form. GetRGB leaves
 * out alpha and gives "#RRGGBB". GetOpacity maps alpha 0 to 255 onto 0 to 1, e.g. 128 gives about
 * 0.502.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace SchemeManager.Models
{
    public class ArgbColorModel
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static ArgbColorModel FromUInt32(uint value)
        {
            return new ArgbColorModel { A = (byte)(value >> 24), R = (byte)(value >> 16), G = (byte)(value >> 8), B = (byte)value };
        }

        public static ArgbColorModel Parse(string value)
        {
            return FromUInt32(Color.Parse(value).ToUInt32());
        }

        public IBrush ToBrush()
        {
            return new ImmutableSolidColorBrush(Color.FromArgb(A, R, G, B));
        }

        public string GetRGB()
        {
            return $"#{R:X2}{G:X2}{B:X2}";
        }

        public double GetOpacity()
        {
            return A / 255d;
        }
    }
}
