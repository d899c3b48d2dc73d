/*
 * A colored marker placed at a percentage position; the constructor accepts 0 to 100 inclusive and
 * throws NotSupportedException outside that range.
 */
using Avalonia.Media;
using System;

namespace ArmCross.Utils.CustomControls.EventsViewer
{
    public class HotPoint
    {
        public ISolidColorBrush Color { get; set; }
        public double Position { get; set; }

        public HotPoint(double position, ISolidColorBrush color)
        {
            Color = color;
            // The range is checked only here. Assigning Position later goes through without a
            // check.
            if (position < 0 || position > 100)
                throw new NotSupportedException("Position value must not be less than 0 and more than 100");
            Position = position;
        }
    }


}
