/*
 * Shows the alarm list held by App.AlarmService and lets the user open handling for the selected
 * alarm. Alarms passes the service's collection straight through. The handlers for the service's
 * new-alarm and alarm-closed events raise change notification for it, so bindings re-read it. The
 * constructor sends a reviews request with argument 0 and subscribes to both events, and the
 * finalizer unsubscribes them.
 */
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Services.AlarmService;
using Avalonia.Controls;
using Avalonia.Threading;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Reactive;

namespace ArmCross.ViewModels
{
    class AlarmMonitorControlViewModel : ViewModelBase
    {
        public Services.AlarmService.AlarmModel SelectedItem { get; set; }

        public IReactiveCommand OpenHandlingCommand { get; set; }

        public AlarmMonitorControlViewModel()
        {
            App.RequestService.ReviewsRequest(0);
            OpenHandlingCommand = ReactiveCommand.Create(OpenHandling);
            App.AlarmService.AlarmClosedEvent += AlarmService_AlarmClosedEvent;
            App.AlarmService.NewAlarmEvent += AlarmService_NewAlarmEvent;
        }

        private void AlarmService_NewAlarmEvent()
        {
            this.RaisePropertyChanged("Alarms");
        }

        /// <summary>
        /// ReviewId is not used; any closed alarm refreshes the whole list binding.
        /// </summary>
        private void AlarmService_AlarmClosedEvent(int ReviewId)
        {
            this.RaisePropertyChanged("Alarms");
        }

        public void OpenHandling()
        {
            // SelectedItem must be set before this runs. The selected alarm's device id and
            // comment are passed to the service.
            App.AlarmService.ReviewOpen(SelectedItem.DeviceId, SelectedItem.Comment);
        }

        ~AlarmMonitorControlViewModel()
        {
            App.AlarmService.AlarmClosedEvent -= AlarmService_AlarmClosedEvent;
            App.AlarmService.NewAlarmEvent -= AlarmService_NewAlarmEvent;
        }

        public ObservableCollection<Services.AlarmService.AlarmModel> Alarms
        {
            get
            {
                return App.AlarmService.Alarms;
            }
        }
    }
}
