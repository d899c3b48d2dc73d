/*
 * Code-behind for the path object settings panel, whose layout AvaloniaXamlLoader loads from XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace ArmCross.Views.SiteScheme.ObjectsSettings;

public class PathSettings : UserControl
{
    public PathSettings()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
