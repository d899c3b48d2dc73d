/*
 * Code-behind for the building tool settings view, built from XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SiteScheme.ToolsSettings;

public partial class BuildingToolSettingsView : UserControl
{
    public BuildingToolSettingsView()
    {
        InitializeComponent();
    }
}
