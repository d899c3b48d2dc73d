/*
 * Lets the settings window bind directly to App.ConfigurationService. Save writes the
 * configuration through SaveConfig and, depending on whether that reports success, tells the user
 * it was saved or that it was not.
 */
using ArmCross.Services.ConfigurationService;
using ArmCross.Utils.CustomControls.MessageBoxControl;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Настройки работы с устройствами (ключи config.json инженера: таймаут, обновление ПО, пороги, Uarm)
    /// </summary>
    public class DevicesSettingsWindowViewModel : ViewModelBase
    {
        public ConfigurationService Config => App.ConfigurationService;

        public void Save()
        {
            if (App.ConfigurationService.SaveConfig())
                MB.Show(App.StringResourcesService["configurationsSaved"], App.StringResourcesService["saved"], MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MB.Show(App.StringResourcesService["configsNotSaved"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
