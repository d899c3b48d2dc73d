/*
 * Runs a dialog that attaches a device to a site. Choosing a device rebuilds Sites from the data
 * service's site list, using the device's domain and its current sites. Assing sends the request,
 * adding the site's domain id when the role has the NotDomainEngineer flag. The response handler
 * waits for DEVICE_ASSIGN_SITE, refreshes the device's site names on success and closes the
 * window. The handler is subscribed in the constructor and removed by Dispose, which runs both
 * from Cancel and on success.
 */
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Utils;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Views;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.ViewModels
{
    public class AssignDeviceToSiteViewModel : ViewModelBase, IDisposable
    {

        private ObservableCollection<SiteModel> sites;
        private DeviceModel selectedDevice;
        private SiteModel selectedSite;
        public AssignDeviceToSiteWindow ui { get; set; }

        /// <summary>
        /// Exposes the shared device collection of the data service directly.
        /// </summary>
        public ObservableCollection<DeviceModel> Devices => App.DataService.Devices;

        public ObservableCollection<SiteModel> Sites
        {
            get => sites;
            set => this.RaiseAndSetIfChanged(ref sites, value);
        }

        public DeviceModel SelectedDevice
        {
            get => selectedDevice;
            set
            {
                // Sites are rebuilt after the change is raised; setting null leaves the previous
                // Sites list in place.
                this.RaiseAndSetIfChanged(ref selectedDevice, value);

                if (value != null)
                    FillSites();
            }
        }

        public SiteModel SelectedSite
        {
            get => selectedSite;
            set => this.RaiseAndSetIfChanged(ref selectedSite, value);
        }

        public AssignDeviceToSiteViewModel()
        {
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            Sites = new ObservableCollection<SiteModel>();
        }

        private void FillSites()
        {
            Sites = new ObservableCollection<SiteModel>();
            // Collects the ids of sites that do not list the selected device and lie in a
            // different domain than the device.
            var usedSitesIds = App.DataService.Sites.Where(it => !it.Devices.Any(i => i.Id == SelectedDevice.Id) && it.DomainId != SelectedDevice.DomainId).Select(t => t.Id).ToList();

            #region Если известно какие площадки уже назначены и на данное устройство, удаляю их
            foreach (var item in SelectedDevice.Sites)
            {
                usedSitesIds.Add(item.Id);
            }
            #endregion

            if (usedSitesIds.Count > 0)
            {
                // The domain test sits inside All, so every kept site must share the device's
                // domain and match no collected id. Example: device in domain 5 with site 10;
                // sites 10 (d5), 11 (d5), 12 (d7) give ids {12, 10}, leaving only site 11.
                Sites = new ObservableCollection<SiteModel>(App.DataService.Sites.Where(t => usedSitesIds.All(t2 => t2 != t.Id && t.DomainId == SelectedDevice.DomainId)).ToList());
            }
            else
            {
                // With no collected ids, Sites points at the data service collection itself, with
                // no domain filtering.
                Sites = App.DataService.Sites;
            }
        }


        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            switch (response.Query)
            {
                case "DEVICE_ASSIGN_SITE":
                    try
                    {
                        // Only a positive result counts as success here; zero goes to the error
                        // branch.
                        if (response.Result > 0)
                        {
                            App.ShellService.AddAction(() =>
                            {                             
                                // Notifies bindings that the device's site names changed after the
                                // assignment.
                                SelectedDevice.UpdateProperty("SiteNames");                            
                                MessageBoxControl.MB.ShowAsync(App.StringResourcesService["deviceAssigned"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information);         
                                Dispose();
                                ui?.Close();
                            });
                            
                        }
                        else
                        {
                            // On failure the window stays open and subscribed, so another site can
                            // be tried.
                            App.ShellService.AddAction(() => MessageBoxControl.MB.ShowAsync(App.StringResourcesService["deviceNotAssigned"] + ": " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));                            
                        }
                    }
                    catch (Exception exc)
                    {
                        App.LogService.Print(exc);
                    }
                    break;
            }
        }
        /// <summary>
        /// Returns silently when the site or device is missing; no waiting state or status is kept
        /// after sending.
        /// </summary>
        public void Assing()
        {
            if (SelectedSite == null || SelectedDevice == null)
                return;
            if (App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer) && (SelectedSite != null) && (SelectedDevice != null))
                App.RequestService.AssignDeviceToSite(SelectedDevice.Id, SelectedSite.Id, SelectedSite.DomainId);
            else
                App.RequestService.AssignDeviceToSite(SelectedDevice.Id, SelectedSite.Id);
        }

        /// <summary>
        /// Detaches the response handler before closing; ui may be null.
        /// </summary>
        public void Cancel()
        {
            Dispose();
            ui?.Close();
        }

        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
