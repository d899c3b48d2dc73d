/*
 * A user control with no logic of its own; its constructor only loads its XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

namespace ArmCross.Utils.CustomControls.ColorPickerControl
{
    public class ColorPickerControl : UserControl
    {
        public ColorPickerControl()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
