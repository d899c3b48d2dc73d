/*
 * Code-behind for the path tool settings panel; construction only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace ArmCross.Views.SiteScheme.ToolsSettings
{
    public class PathToolSettingsView : UserControl
    {
        public PathToolSettingsView()
        {
            InitializeComponent();
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
