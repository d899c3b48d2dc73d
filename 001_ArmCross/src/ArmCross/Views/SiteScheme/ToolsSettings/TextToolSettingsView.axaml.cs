/*
 * Code-behind for the text tool settings panel; construction only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SiteScheme.ToolsSettings
{
    public class TextToolSettingsView : UserControl
    {
        public TextToolSettingsView()
        {
            InitializeComponent();
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
