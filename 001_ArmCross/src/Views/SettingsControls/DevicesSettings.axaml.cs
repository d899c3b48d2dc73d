/*
 * Loads the control's markup, then binds it to a freshly created devices settings view model.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using SchemeManager;

namespace ArmCross.Views
{
    public partial class DevicesSettings : UserControl
    {
        public DevicesSettings()
        {
            InitializeComponent();
            DataContext = new ViewModels.DevicesSettingsWindowViewModel();
        }
    }
}
