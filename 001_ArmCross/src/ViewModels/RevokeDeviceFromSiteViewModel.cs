/*
 * Lets the user pick one of the sites a device is bound to and asks the server to revoke the
 * device from that site, closing the window once the server confirms. The constructor that takes a
 * device subscribes to the response service, then fills Sites from the cached device–site links.
 * Revoke sends the request. A positive DEVICE_REVOKE_SITE response queues Close, which
 * unsubscribes through Dispose and closes the window held in ui. The parameterless constructor
 * subscribes to nothing and leaves Sites null.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using ReactiveUI;
using ArmCross.Views;
using ArmCross.Models;
using ArmCross.Services.ResponseService;

namespace ArmCross.ViewModels
{
    public class RevokeDeviceFromSiteViewModel : ViewModelBase, IDisposable
    {
        public RevokeDeviceFromSiteWindow ui { get; set; }

        private ObservableCollection<SiteModel> sites;
        public ObservableCollection<SiteModel> Sites { get => sites; set => this.RaiseAndSetIfChanged(ref sites, value); }

        private SiteModel selectedSite;
        public SiteModel SelectedSite { get => selectedSite; set => this.RaiseAndSetIfChanged(ref selectedSite, value); }

        private DeviceModel device;
        public DeviceModel Device { get => device; set => this.RaiseAndSetIfChanged(ref device, value); }

        public RevokeDeviceFromSiteViewModel()
        {
        }
        public RevokeDeviceFromSiteViewModel(DeviceModel dev)
        {
            Device = dev;
            // The subscription lives on the application-wide response service, so it must be
            // removed in Dispose, or this view model keeps receiving every response after its
            // window is gone.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            Sites = new ObservableCollection<SiteModel>();
            FillSite();
        }

        /// <summary>
        /// Sees every handled response, but only a DEVICE_REVOKE_SITE result above zero acts. Close
        /// is queued through the shell service, not called directly. Any exception is logged and
        /// not rethrown.
        /// </summary>
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    case "DEVICE_REVOKE_SITE":
                        if (response.Result > 0)
                        {
                            App.ShellService.AddAction(() =>
                            {
                                Close();
                            });
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                App.LogService.Print(e);
            }
        }

        /// <summary>
        /// Takes only links for this device whose Site is non-zero, resolves each to a cached
        /// SiteModel, and skips unknown or already added sites. For example, two links to site 5
        /// and one to site 0 yield a single entry for site 5.
        /// </summary>
        private void FillSite()
        {
            foreach (var deviceSite in App.DataService.DeviceSites)
            {
                if (deviceSite.DeviceId == Device.Id && deviceSite.Site != 0)
                {
                    var site = App.DataService.Sites.Any(s => s.Id == (long)deviceSite.Site) ?
                        App.DataService.Sites.FirstOrDefault(s => s.Id == (long)deviceSite.Site) : null;
                    if (site != null && !Sites.Contains(site))
                        Sites.Add(site);
                }
            }
        }

        /// <summary>
        /// Does nothing while no site is selected. Users whose roles include NotDomainEngineer also
        /// send the device's DomainId.
        /// </summary>
        public void Revoke()
        {
            if (SelectedSite != null)
            {
                if (App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer))
                {
                    App.RequestService.RevokeDeviceFromSite(Device.Id, SelectedSite.Id, Device.DomainId);
                }
                else
                {
                    App.RequestService.RevokeDeviceFromSite(Device.Id, SelectedSite.Id);
                }
            }
        }

        /// <summary>
        /// Unsubscribes before closing, so later responses no longer reach this instance.
        /// </summary>
        public void Close()
        {
            Dispose();
            if (ui != null)
                ui.Close();
        }

        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
