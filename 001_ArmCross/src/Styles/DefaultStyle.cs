/*
 * Avalonia style collection that adds no styles of its own.
 */
using Avalonia.Styling;

namespace ArmCross.Styles
{
    public class DefaultStyle : Avalonia.Styling.Styles
    {
        public DefaultStyle()
        {
        }
    }
}
