/*
 * Converts an HTML-style color string, such as "#FF0000" or a color name, into a solid Avalonia
 * brush, and converts back to text.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace ArmCross.Utils.BrushConverters
{
    public class StringToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value shows as transparent.
            if (value == null)
                return Brushes.Transparent;
            // ToArgb packs alpha, red, green and blue into one int, and the cast to uint keeps the
            // bits. So "#FF0000" becomes 0xFFFF0000.
            var color = System.Drawing.ColorTranslator.FromHtml(value.ToString());
            return new SolidColorBrush((uint)color.ToArgb());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString() ?? "";
        }
    }
}
