/*
 * Binding converter that turns an integer level into a Thickness. It multiplies Indent by the
 * level, but only on the sides whose flags are set.
 */
using Avalonia;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace ArmCross.Utils.AvaloniaConverters
{
    public class MarginMultiplierConverter : IValueConverter
    {
        public double Indent { get; set; }
        public bool Left { get; set; } = false;
        public bool Top { get; set; } = false;
        public bool Right { get; set; } = false;
        public bool Bottom { get; set; } = false;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int iValue;
            // Only a boxed int is accepted; any other value, including null, gives a zero margin.
            // For example, Indent 12 with Left true and a value of 3 gives Thickness(36, 0, 0, 0).
            if (value is int)
                iValue = (int)value;
            else
                return new Thickness(0);
            return new Thickness(Left ? Indent * iValue : 0d,
                                 Top ? Indent * iValue : 0d,
                                 Right ? Indent * iValue : 0d,
                                 Bottom ? Indent * iValue : 0d);
        }

        /// <summary>
        /// One-way only: converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
