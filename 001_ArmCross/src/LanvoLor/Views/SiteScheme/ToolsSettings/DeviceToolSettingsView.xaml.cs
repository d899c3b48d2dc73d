/*
 * Code-behind for the device tool settings view; the constructor only builds its XAML-defined
 * content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Media;

namespace ArmCross.Views.SiteScheme.ToolsSettings;

public partial class DeviceToolSettingsView : UserControl
{
    public DeviceToolSettingsView()
    {
        InitializeComponent();
    }
}
