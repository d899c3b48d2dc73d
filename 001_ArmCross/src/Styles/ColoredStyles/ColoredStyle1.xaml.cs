/*
 * A style collection that fills itself from its paired XAML markup when constructed.
 */
using Avalonia.Controls.Presenters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace ArmCross.Styles.ColoredStyles;

public class ColoredStyle1 : Avalonia.Styling.Styles {
    public ColoredStyle1() {
        AvaloniaXamlLoader.Load(this);
    }
}
