using Avalonia.Controls;
using Avalonia.Layout;

namespace ArmCross.Utils.CustomControls.IconsStateControl
{
    /// <summary>
    /// Ячейка таблицы с иконками состояния, в ряд
    /// </summary>
    public class IconsStateControl : StackPanel
    {
        public IconsStateControl()
        {
            Orientation = Orientation.Horizontal;
        }
    }
}
