/*
 * Exposes an OnlineIndicator's Online value to bindings as two opposite flags, reading the
 * control's property again on every get.
 */
using ArmCross.ViewModels;

namespace ArmCross.Views
{
    public class OnlineIndicatorVM : ViewModelBase
    {
        public bool Online
        {
            get => (UserControl as OnlineIndicator)!.Online;
        }
        public bool Offline
        {
            get => !(UserControl as OnlineIndicator)!.Online;
        }

        public OnlineIndicatorVM(OnlineIndicator uc)
        {
            UserControl = uc;
        }
    }
}
