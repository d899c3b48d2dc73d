/*
 * Code-behind for the wall tool settings panel; construction only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SiteScheme.ToolsSettings
{
    public class WallToolSettingsView : UserControl
    {
        public WallToolSettingsView()
        {
            InitializeComponent();
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
