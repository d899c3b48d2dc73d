/*
 * Code-behind for the select tool settings panel; construction only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace ArmCross.Views.SiteScheme.ToolsSettings
{
    public class SelectToolSettingsView : UserControl
    {
        public SelectToolSettingsView()
        {
            InitializeComponent();
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
