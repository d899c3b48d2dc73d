/*
 * Multi-binding converter that turns four byte values, in alpha, red, green, blue order, into a
 * SolidColorBrush.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SchemeManager.Converters.BrushConverter
{
    /// <summary>
    /// Конвертер из ARGB цвета в кисть
    /// </summary>
    public class ArgbColorToBrushConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null)
            {
                // Needs exactly four values whose runtime type is byte. A boxed int, a wrong count
                // or a null list yields UnsetValue. Example: 255, 0, 0, 255 gives an opaque blue
                // brush.
                if (values.Count() == 4)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        if (values[i].GetType() != typeof(byte))
                        {
                            return AvaloniaProperty.UnsetValue;
                        }
                    }

                    return new SolidColorBrush(Color.FromArgb((byte)values[0],
                                                            (byte)values[1],
                                                            (byte)values[2],
                                                            (byte)values[3]));
                }
            }
            return AvaloniaProperty.UnsetValue;
        }
    }
}
