/*
 * A window whose whole content comes from its XAML, loaded in the constructor.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SuperAdmin
{
    public class DeviceImportSingle : Window
    {
        public DeviceImportSingle()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
