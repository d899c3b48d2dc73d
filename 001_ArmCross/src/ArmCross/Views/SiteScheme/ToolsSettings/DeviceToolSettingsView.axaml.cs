/*
 * Settings panel for the device tool. Clicking a zone button takes the ZoneModel from that
 * button's DataContext and passes it to SetCurrent on the DeviceTool bound as the panel's
 * DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using SchemeManager.Models.InfoModels;
using SchemeManager.Models.Tools;

namespace ArmCross.Views.SiteScheme.ToolsSettings
{
    public class DeviceToolSettingsView : UserControl
    {
        public DeviceToolSettingsView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Выбор зоны, датчик которой будет размещён на схеме
        /// </summary>
        private void Zone_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as DeviceTool).SetCurrent((sender as Button).DataContext as ZoneModel);
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
