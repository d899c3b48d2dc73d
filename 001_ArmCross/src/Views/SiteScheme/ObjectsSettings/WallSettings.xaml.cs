/*
 * Code-behind for the wall object settings panel; InitializeComponent passes the instance to
 * AvaloniaXamlLoader, which loads its matching XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace ArmCross.Views.SiteScheme.ObjectsSettings;

public class WallSettings : UserControl
{
    public WallSettings()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
