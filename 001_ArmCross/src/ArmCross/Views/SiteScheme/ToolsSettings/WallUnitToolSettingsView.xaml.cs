using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SiteScheme.ToolsSettings
{
    /// <summary>
    /// Used for editing WallUnit - unit of wall
    /// </summary>
    public class WallUnitToolSettingsView : UserControl
    {
        public WallUnitToolSettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads the markup for this view; the constructor does no other setup.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
