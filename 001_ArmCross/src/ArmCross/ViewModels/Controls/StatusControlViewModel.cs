/*
 * Sorts a site's devices into online and offline lists for GSM and for Ethernet. The balance of
 * each pair sets the brushes for the status text and for the connection icon. The constructor
 * creates the four collections, loads both icons, subscribes to the site's Affects collection and
 * builds both pairs once. Every later change to that collection rebuilds them. GetStatus gives a
 * separate one-line summary from the site's own GSMConnected and EthernetConnected flags, not from
 * the lists.
 */
using Microsoft.VisualBasic;
using static System.Net.Mime.MediaTypeNames;
using ArmCross.Views;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Avalonia.Controls.Platform.Surfaces;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ArmCross.Models;
using System.Linq;
using ArmCross.Services;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Lists are cleared and refilled in place, so views bound to them keep the same collection
    /// instances.
    /// </summary>
    public class StatusControlViewModel : ViewModelBase
    {
        /// <summary>
        /// Assigned by the constructor; the two connection flags below read through it and are null
        /// while it is null.
        /// </summary>
        public SiteModel Site { get; set; }
        public Bitmap GSMImage { get; set; }
        public bool? GSMConnected => Site?.GSMConnected;
        public Bitmap EthernetImage { get; set; }
        public bool? EthernetConnected => Site?.EthernetConnected;
        private ObservableCollection<string> gsmOfflineStatuses;
        public ObservableCollection<string> GsmOfflineStatuses
        {
            get => gsmOfflineStatuses;
            set => this.RaiseAndSetIfChanged(ref gsmOfflineStatuses, value);
        }
        private ObservableCollection<string> gsmOnlineStatuses;
        public ObservableCollection<string> GsmOnlineStatuses
        {
            get => gsmOnlineStatuses;
            set => this.RaiseAndSetIfChanged(ref gsmOnlineStatuses, value);
        }

        private ObservableCollection<string> ethernetOfflineStatuses;
        public ObservableCollection<string> EthernetOfflineStatuses
        {
            get => ethernetOfflineStatuses;
            set => this.RaiseAndSetIfChanged(ref ethernetOfflineStatuses, value);
        }

        private ObservableCollection<string> ethernetOnlineStatuses;
        public ObservableCollection<string> EthernetOnlineStatuses
        {
            get => ethernetOnlineStatuses;
            set => this.RaiseAndSetIfChanged(ref ethernetOnlineStatuses, value);
        }

        private Brush gsmColor;
        public Brush GSMColor
        {
            get => gsmColor;
            set => this.RaiseAndSetIfChanged(ref gsmColor, value);
        }
        private Brush ethernetColor;
        public Brush EthernetColor
        {
            get => ethernetColor;
            set => this.RaiseAndSetIfChanged(ref ethernetColor, value);
        }

        /// <summary>
        /// Image brushes differ from the text brushes only in the mixed case, where the icon stays
        /// green while the text turns red.
        /// </summary>
        private Brush gsmImageColor;
        public Brush GSMImageColor
        {
            get => gsmImageColor;
            set => this.RaiseAndSetIfChanged(ref gsmImageColor, value);
        }
        private Brush ethernetImageColor;
        public Brush EthernetImageColor
        {
            get => ethernetImageColor;
            set => this.RaiseAndSetIfChanged(ref ethernetImageColor, value);
        }
        /// <summary>
        /// A device counts as GSM online when none of its affects is active (Active == 1) with
        /// Class/Reason/Detector equal to 0x7/0x1/0x15 or 0x2/0x3/0x8; each device lands in exactly
        /// one list, its name joined to a localized label.
        /// </summary>
        private void BuildGsmStatuses()
        {
            // Both lists are cleared first so repeated rebuilds never duplicate entries.
            GsmOnlineStatuses.Clear();
            GsmOfflineStatuses.Clear();
            // With no site or no devices both lists stay empty, which falls into the all-red
            // branch below.
            if (Site?.Devices != null)
            {
                foreach (var device in Site.Devices)
                {
                    var t = !device.Affects.Any(Item => Item.Class == 0x7 && Item.Reason == 0x1 && Item.Detector == 0x15 && Item.Active == 1) && !device.Affects.Any(Item => Item.Class == 0x2 && Item.Reason == 0x3 && Item.Detector == 0x8 && Item.Active == 1);
                    if (t) { GsmOnlineStatuses.Add(device.Name + " - " + App.StringResourcesService["gsmOnline"]); }
                    else { GsmOfflineStatuses.Add(device.Name + " - " + App.StringResourcesService["gsmOffline"]); }
                }
            }
            // Example: with three devices of which one is offline, neither count is zero, so the
            // text turns red and the icon green; zero online gives all red, zero offline gives all
            // green.
            if(GsmOnlineStatuses.Count == 0)
            {
                GSMColor = GSMImageColor = SolidColorBrush.Parse("#BB2222") as Brush;                
            } else if(GsmOfflineStatuses.Count == 0) { 
                GSMColor = GSMImageColor = SolidColorBrush.Parse("#22BB22") as Brush;                
            } else
            {
                GSMColor = SolidColorBrush.Parse("#BB2222") as Brush;
                GSMImageColor = SolidColorBrush.Parse("#22BB22") as Brush;
            }
        }
        private void BuildEthernetStatuses()
        {
            EthernetOnlineStatuses.Clear();
            EthernetOfflineStatuses.Clear();
            if (Site?.Devices != null)
            {
                foreach (var device in Site.Devices)
                {
                    // Same test as the GSM build except the first combination matches detector
                    // 0x16 instead of 0x15; the 0x2/0x3/0x8 combination puts a device offline on
                    // both channels.
                    var t = !device.Affects.Any(Item => Item.Class == 0x7 && Item.Reason == 0x1 && Item.Detector == 0x16 && Item.Active == 1) && !device.Affects.Any(Item => Item.Class == 0x2 && Item.Reason == 0x3 && Item.Detector == 0x8 && Item.Active == 1);
                    if (t) { EthernetOnlineStatuses.Add(device.Name + " - " + App.StringResourcesService["lanOnline"]); }
                    else { EthernetOfflineStatuses.Add(device.Name + " - " + App.StringResourcesService["lanOffline"]); }
                }
            }
            // Colors follow the same three cases as the GSM build.
            if (EthernetOnlineStatuses.Count == 0)
            {
                EthernetColor = EthernetImageColor = SolidColorBrush.Parse("#BB2222") as Brush;
            }
            else if (EthernetOfflineStatuses.Count == 0)
            {
                EthernetColor = EthernetImageColor = SolidColorBrush.Parse("#22BB22") as Brush;
            }
            else
            {
                EthernetColor = SolidColorBrush.Parse("#BB2222") as Brush;
                EthernetImageColor = SolidColorBrush.Parse("#22BB22") as Brush;
            }
        }
        /// <summary>
        /// site must not be null, because its Affects collection is subscribed to before the first
        /// build.
        /// </summary>
        public StatusControlViewModel(SiteModel site)
        {
            Site = site;
            // Collections must exist before the builds, which call Clear on them.
            GsmOfflineStatuses = new ObservableCollection<string>();
            GsmOnlineStatuses = new ObservableCollection<string>();
            EthernetOnlineStatuses = new ObservableCollection<string>();
            EthernetOfflineStatuses = new ObservableCollection<string>();
            // Icons load from relative file paths, so they resolve against the process working
            // directory.
            GSMImage = new Bitmap("Assets/Images/connection_gsm.png");
            EthernetImage = new Bitmap("Assets/Images/connection_eth.png");
            // Only the site-level Affects collection is watched; the builds themselves read each
            // device's Affects.
            Site.Affects.CollectionChanged += Affects_CollectionChanged;
            BuildGsmStatuses();
            BuildEthernetStatuses();
        }
        

        /// <summary>
        /// Raises change notices for all four brushes, then rebuilds both channels, which also
        /// reassign the brushes.
        /// </summary>
        private void Affects_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.RaisePropertyChanged(nameof(EthernetColor));
            this.RaisePropertyChanged(nameof(GSMColor));
            this.RaisePropertyChanged(nameof(EthernetImageColor));
            this.RaisePropertyChanged(nameof(GSMImageColor));
            BuildGsmStatuses();
            BuildEthernetStatuses();
        }

        private void OnAfterResponseHandled(Models.DozorEmptyResponseModel response, string packet)
        {
            
            if (response.Query == "EVENT" || response.Query == "AFF_RMV")
            {
                App.ShellService.AddAction(()=> {
                        this.RaisePropertyChanged(nameof(EthernetColor));
                        this.RaisePropertyChanged(nameof(GSMColor));
                        this.RaisePropertyChanged(nameof(EthernetImageColor));
                        this.RaisePropertyChanged(nameof(GSMImageColor));                   
                });
            }
        }
        /// <summary>
        /// Returns the LAN label followed by the GSM label, joined with a comma; a null flag counts
        /// as offline, so a site with no data reads as both offline.
        /// </summary>
        internal string GetStatus()
        {
            var statuses = new System.Collections.Generic.List<string>();
            if (EthernetConnected.HasValue && EthernetConnected.Value) statuses.Add(App.StringResourcesService["lanOnline"]);
            else statuses.Add(App.StringResourcesService["lanOffline"]);

            if (GSMConnected.HasValue && GSMConnected.Value) statuses.Add(App.StringResourcesService["gsmOnline"]);
            else statuses.Add(App.StringResourcesService["gsmOffline"]);

            return string.Join(", ", statuses);
        }
    }
}
