/*
 * Collects a cluster, an account and a PIN code, then sends one device-import request and tracks
 * it by the returned request id. Clusters come from App.DataService, with the first one
 * preselected when any exist. waitingResponseId blocks further sends until a DEVICES_IMPORT
 * response with that id arrives. Success shows a message and closes the window; failure shows an
 * error and allows another attempt.
 */
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Services.ResponseService;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Views.SuperAdmin;
using ReactiveUI;
using System.Collections.ObjectModel;

namespace ArmCross.ViewModels.SuperAdmin
{
    public class DeviceImportSingleViewModel : ViewModelBase
    {
        /// <summary>
        ///      Основное: список кластеров для выбора и импортируемые значения с их проверками 
        /// </summary>
        
        private ClusterModel selectedCluster;
        private int account;
        private int pinCode;


        /// <summary>
        /// Holds whatever App.DataService.Clusters returned at construction and is not reassigned
        /// later.
        /// </summary>
        private ObservableCollection<ClusterModel> Clusters { get; }

        public DeviceImportSingleViewModel()
        {
            Clusters = App.DataService.Clusters;
            if (Clusters?.Count > 0) SelectedCluster = Clusters[0];
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }
        /// <summary>
        /// Zero means no import is pending; otherwise it holds the id returned by
        /// ImportSingleDevice, and only responses carrying that id are handled.
        /// </summary>
        uint waitingResponseId = 0;

        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            if (response.Query == "DEVICES_IMPORT" && response.Id == waitingResponseId)
            {
                // On success the id is not reset, so ImportCommandHandler stays blocked until the
                // window closes; on failure it goes back to zero to allow a retry.
                if (response.Result > 0)
                {
                    App.ShellService.AddAction(() => {
                        MB.ShowAsync(App.StringResourcesService["importSuccess"], App.StringResourcesService["successfully"],
                                   MessageBoxButton.OK, MessageBoxImage.Information);
                        CancelCommandHandler();
                    });
                }
                else
                {
                    waitingResponseId = 0;
                    App.ShellService.AddAction(() => MB.ShowAsync(App.StringResourcesService["importError"], App.StringResourcesService["error"],
                                   MessageBoxButton.OK, MessageBoxImage.Error));
                }
            }
        }


        public ClusterModel SelectedCluster
        {
            get => selectedCluster;
            set => this.RaiseAndSetIfChanged(ref selectedCluster, value);
        }


        public int Account
        {
            get => account;
            set
            {
                this.RaiseAndSetIfChanged(ref account, value);
                // CanActiveImportCommand is computed from Account, so its change is raised here as
                // well.
                this.RaisePropertyChanged(nameof(CanActiveImportCommand));
            }
        }

        public int PinCode
        {
            get => pinCode;
            set => this.RaiseAndSetIfChanged(ref pinCode, value);
        }

        public void CancelCommandHandler()
        {
            (UserControl as DeviceImportSingle)?.Close();
        }

        public void ImportCommandHandler()
        {
            // The cluster Id is cast to byte; nothing is sent while a request is pending or when
            // no cluster is selected.
            if (waitingResponseId == 0 && SelectedCluster != null)
                waitingResponseId = App.RequestService.ImportSingleDevice((byte)SelectedCluster.Id, Account, PinCode);
        }

        public bool CanActiveImportCommand
        {
            get
            {
                // Only a positive account enables import; PinCode is not checked.
                if (Account > 0)
                    return true; else return false;
            }
        }

    }
}
