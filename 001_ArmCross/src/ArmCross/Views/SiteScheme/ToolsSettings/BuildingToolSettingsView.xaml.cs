/*
 * Code-behind for the building tool settings panel; construction only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SiteScheme.ToolsSettings
{
    public class BuildingToolSettingsView : UserControl
    {
        public BuildingToolSettingsView()
        {
            InitializeComponent();
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
