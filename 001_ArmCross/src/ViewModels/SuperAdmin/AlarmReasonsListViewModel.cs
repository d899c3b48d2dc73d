/*
 * Keeps a displayed list of alarm-closing reasons filled from App.DataService.Reasons and sends
 * add and remove requests. The constructor asks for the list and subscribes to responses. The list
 * is filled once the view is attached, and refilled when an ALARM_CLOSE_REASONS response or a
 * positive ALARM_CLOSE_REASON_ADD response arrives, or when IsHidden is set. Adding and removing
 * only send requests; the visible list changes only when a matching response is handled.
 */
using Avalonia.Controls;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ReactiveUI;
using ArmCross.Services;
using ArmCross.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Models.AlarmReasonModel;
using ArmCross.Services.ResponseService;

namespace ArmCross.ViewModels.SuperAdmin
{
    public class AlarmReasonsListViewModel : ViewModelBase
    {
        /// <summary>
        ///      Основное: обрабатываемый список причин закрытия тревоги
        /// </summary>


        private AlarmReasonModel selectedReason;
        private string toAdd;

        /// <summary>
        /// Never replaced; FillReasons clears and refills this same instance.
        /// </summary>
        public ObservableCollection<AlarmReasonModel> Reasons { get; } = new ObservableCollection<AlarmReasonModel>();
        /// <summary>
        /// True by default, so reasons whose Actual is false start hidden.
        /// </summary>
        private bool isHidden = true;

        public AlarmReasonsListViewModel()
        {
            App.RequestService.ReasonsRequest();
            UserControlChanged += AlarmReasonsListViewModel_UserControlChanged;

            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }

        /// <summary>
        /// Runs InitFields once, because the handler unsubscribes itself the first time a non-null
        /// UserControl is seen.
        /// </summary>
        private void AlarmReasonsListViewModel_UserControlChanged(object sender, EventArgs e)
        {
            if ((sender as AlarmReasonsListViewModel)?.UserControl != null)
            {
                InitFields();
                UserControlChanged -= AlarmReasonsListViewModel_UserControlChanged;
            }
        }


        /// <summary>
        /// Responses are told apart only by Query, and list refills are queued through
        /// App.ShellService.AddAction instead of running inside this handler.
        /// </summary>
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            switch (response.Query)
            {
                case "ALARM_CLOSE_REASONS":
                    App.ShellService.AddAction(() =>
                    {
                        FillReasons();
                    });
                    break;
                case "ALARM_CLOSE_REASON_DEACTIVATE":
                    // the list comes again with the reason no longer actual
                    if (response.Result > 0)
                        App.RequestService.ReasonsRequest();
                    break;
                case "ALARM_CLOSE_REASON_ADD":
                    if (response.Result > 0)
                    {

                        // toAdd has to be read here, before ToAdd is cleared below; the server's
                        // positive Result becomes the new reason's Id.
                        AlarmReasonModel additional = AlarmReasonModel.GetModel(response.Result, toAdd);
                        App.DataService.AddReason(additional);

                        ToAdd = "";
                        App.ShellService.AddAction(() =>
                        {
                            FillReasons();
                        });
                        
                    }
                    break;
                default: break;
            }
        }

        private void InitFields()
        {
            FillReasons();
        }

        private void FillReasons()
        {
            Reasons.Clear();
            // Actual reasons always pass, and a non-actual one passes only when Actual ==
            // IsHidden. Example: with IsHidden true, false == true drops it; with IsHidden false,
            // every reason is shown.
            var filtered = App.DataService.Reasons.Where(r => r.Actual || r.Actual == IsHidden);

            foreach (var item in filtered)
                Reasons.Add(item);

            this.RaisePropertyChanged(nameof(Reasons));
        }


        public AlarmReasonModel SelectedReason
        {
            get => selectedReason;
            set => this.RaiseAndSetIfChanged(ref selectedReason, value);
        }

        /// <summary>
        /// Asks for confirmation using the selected reason's description; on Yes it only sends the
        /// request and leaves SelectedReason and Reasons unchanged.
        /// </summary>
        public async void ReasonRemoveHandler()
        {
            if (SelectedReason == null) return;
            MessageBoxResult result = await MB.Show(
                           String.Format(App.StringResourcesService["qReallyDeleteReason"], SelectedReason?.Description),
                           App.StringResourcesService["deletingReason"],
                           MessageBoxButton.YesNo, MessageBoxImage.Question,
                           UserControl as Window);
            if (result == MessageBoxResult.Yes)
            {

                uint toRemove = (uint)SelectedReason.Id;
                App.RequestService.RequestReasonRemove(toRemove);
            }
        }

        public string ToAdd
        {
            get => toAdd;
            set => this.RaiseAndSetIfChanged(ref toAdd, value);
        }

        /// <summary>
        /// A null text sends nothing, but an empty string is still sent; the field is cleared only
        /// after a positive ALARM_CLOSE_REASON_ADD response.
        /// </summary>
        public void ReasonAddHandler()
        {
            if (toAdd != null)
                App.RequestService.RequestReasonAdd(toAdd);
            }

        public bool IsHidden
        {
            get => isHidden;
            set {
                // The list is refilled after every set, even when the value did not change.
                this.RaiseAndSetIfChanged(ref isHidden, value);
                FillReasons();
            }           
        }

    }
}
