/*
 * Searches the loaded devices by site name, by device account number or by site id, and can jump
 * to a found device in the device tree. Search rebuilds Devices from App.DataService for each
 * checked option and sets GridVisible and ResultText for the view. ToDeviceTree hands the chosen
 * device to the tree dock's view model and closes the search window.
 */
using ArmCross.Models;
using ArmCross.Views;
using ArmCross.Views.CustomTreeView;
using Avalonia.Collections;
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.ViewModels
{
    public class DeviceSearchViewModel : ViewModelBase
    {
        private bool objectNameChecked;
        public bool ObjectNameChecked
        {
            get => objectNameChecked;
            set => this.RaiseAndSetIfChanged(ref objectNameChecked, value);
        }

        private bool devicePnChecked;
        public bool DevicePnChecked
        {
            get => devicePnChecked;
            set => this.RaiseAndSetIfChanged(ref devicePnChecked, value);
        }

        private bool sitePnChecked;
        public bool SitePnChecked
        {
            get => sitePnChecked;
            set => this.RaiseAndSetIfChanged(ref sitePnChecked, value);
        }

        private bool gridVisible;
        public bool GridVisible
        {
            get => gridVisible;
            set => this.RaiseAndSetIfChanged(ref gridVisible, value);
        }

        private string searchText;
        public string SearchText
        {
            get => searchText;
            set => this.RaiseAndSetIfChanged(ref searchText, value);
        }

        private string resultText;
        public string ResultText
        {
            get => resultText;
            set => this.RaiseAndSetIfChanged(ref resultText, value);
        }

        private ObservableCollection<DeviceModel> devices;
        public ObservableCollection<DeviceModel> Devices
        {
            get => devices;
            set => this.RaiseAndSetIfChanged(ref devices, value);
        }

        /// <summary>
        /// Starts with an empty, hidden result grid and with searching by device account selected.
        /// </summary>
        public DeviceSearchViewModel()
        {
            Devices = new ObservableCollection<DeviceModel>();
            GridVisible = false;
            DevicePnChecked = true;
        }

        /// <summary>
        /// The options are applied in order. The site-name and account options each replace
        /// Devices, so with both checked only the account matches remain. The site-id option then
        /// appends devices of matching sites and skips ones already listed. For example, "12" with
        /// account and site id checked gives the devices whose account contains "12", plus those of
        /// sites whose id contains "12".
        /// </summary>
        public void Search()
        {
            ResultText = App.StringResourcesService["searching"];
            // A null SearchText is turned into "", which every string contains, so an empty search
            // lists everything the checked options cover.
            if (SearchText == null)
                SearchText = "";
            GridVisible = false;
            Devices = new ObservableCollection<DeviceModel>();
            if (ObjectNameChecked)
                Devices = new ObservableCollection<DeviceModel>(App.DataService.Devices.Where(d => d.SiteNames.ToLower().Contains(SearchText.ToLower())));
            if (DevicePnChecked)
                Devices = new ObservableCollection<DeviceModel>(App.DataService.Devices.Where(d => d.Account.ToString().Contains(SearchText)));
            if (SitePnChecked)
            {
                var devicesToAdd = new ObservableCollection<DeviceModel>();
                // Only sites that have at least one device are considered.
                IEnumerable<SiteModel> sites = App.DataService.Sites.Where(s => s.Devices != null && s.Devices.Count > 0 && s.Id.ToString().Contains(SearchText.ToLower()));
                foreach (var site in sites)
                {
                    foreach (var device in site.Devices)
                    {
                        if (!Devices.Contains(device))
                            Devices.Add(device);
                    }
                }
            }

            // Shows the grid only when something was found; otherwise the "notFound" text is
            // shown.
            if (Devices != null && Devices.Count > 0)
            {
                GridVisible = true;
                ResultText = "";
            }
            else
                ResultText = App.StringResourcesService["notFound"];
        }

        /// <summary>
        /// Finds the device tree dock, where false is passed to FindDock. The tree's own instance
        /// of the device is looked up by Id, so selection works on the tree's objects rather than
        /// the search result.
        /// </summary>
        public void ToDeviceTree(DeviceModel device)
        {
            if (device != null)
            {
                DevicesTreeViewGrid treeView;
                DevicesTreeViewModel treeModel;
                (treeView, treeModel) = (App.MainWindow.DataContext as MainWindowViewModel).FindDock<DevicesTreeViewGrid, DevicesTreeViewModel>(false);
                if (treeModel != null)
                {
                    DeviceModel findedDevice = treeModel.Devices.FirstOrDefault(d => d.Id == device.Id);
                    treeModel.SelectFinded(findedDevice);

                    // UserControl is closed only when it is a Window.
                    Window windowWithDockFactory = UserControl as Window;
                    if (windowWithDockFactory != null)
                    {
                        windowWithDockFactory.Close();
                    }
                }
            }
        }
    }
}
