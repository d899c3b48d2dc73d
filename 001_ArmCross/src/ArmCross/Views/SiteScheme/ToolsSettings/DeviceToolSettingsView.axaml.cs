using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SiteScheme.ToolsSettings
{
    public class DeviceToolSettingsView : UserControl
    {
        public DeviceToolSettingsView()
        {
            InitializeComponent();
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
