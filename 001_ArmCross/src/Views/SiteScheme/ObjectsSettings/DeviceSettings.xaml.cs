/*
 * Code-behind for the device object settings panel; InitializeComponent passes the instance to
 * AvaloniaXamlLoader, which loads its matching XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace ArmCross.Views.SiteScheme.ObjectsSettings;

public class DeviceSettings : UserControl
{
    public DeviceSettings()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
