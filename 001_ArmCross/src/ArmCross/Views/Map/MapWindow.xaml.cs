/*
 * Map window whose static factories each configure a MapWindowViewModel for one use. Uses include
 * all sites, one site, one user, a site with users, an arrowed view, and a point picker. Every
 * factory that builds its view model calls InitializeOsm before loading any sites or points. The
 * view model holds a back-reference to the window in UserControl. The point picker runs as a modal
 * dialog over the main window. Its answer is read from LatlonResult once the dialog closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArmCross.Models;
using ArmCross.Services.OperatorLocationService;
using ArmCross.Utils;
using ArmCross.ViewModels;
using ArmCross.ViewModels.Map;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Mapsui.Geometries;
using Mapsui.Projection;
using Mapsui.Utilities;

namespace ArmCross.Views.Map
{
    public class MapWindow : Window
    {
        public MapWindow()
        {
            InitializeComponent();
            var model = new MapWindowViewModel();
            model.UserControl = this;
            DataContext = model;
        }

        /// <summary>
        /// skipVM defaults to true, which leaves DataContext unset; a view model built here always
        /// gets viewMode false.
        /// </summary>
        public MapWindow(bool okVisible,
                              bool locationServiceNeed = true, UserModel singleGz=null, bool skipVM = true)
        {
            InitializeComponent();
            if (!skipVM)
            {
                var model = new MapWindowViewModel(okVisible, locationServiceNeed, singleGz, false);
                model.UserControl = this;
                DataContext = model;
            }
        }


        /// <summary>
        /// The view model comes from MapWindowVMWithArrow, so construction skips the built-in one
        /// and DataContext is assigned here. After InitializeOsm, the site's location is pushed in
        /// directly as if the location service had reported it.
        /// </summary>
        public static MapWindow MapWindowArrowed(UserModel gz, SiteModel  site)
        {
            var v = new MapWindow(okVisible: false, locationServiceNeed: true, singleGz:gz, skipVM:true);
            var VM = MapWindowViewModel.MapWindowVMWithArrow(gz, site);
            VM.UserControl = v;
            v.DataContext = VM;
            VM.InitializeOsm();
            VM.SiteLocationService_SitesLocationsChanged(LocationContainer.FromSite(site));
            return v;
        }





        /// <summary>
        /// Builds the point picker with an OK button. A site that already has a location is marked
        /// with its name and zoomed to. A site without one just opens the map. In both cases a
        /// new-point handler is attached last.
        /// </summary>
        public static MapWindow NewLocation4Site(SiteModel oldSite)
        {
            var v = new MapWindow(okVisible:true, locationServiceNeed:false, singleGz:null, skipVM:false);
            (v.DataContext as MapWindowViewModel).InitializeOsm();
            if (oldSite.Location != null)
            {
                // Stored longitude and latitude are projected into spherical Mercator before they
                // are placed on the map.
                var sphPoint = SphericalMercator.FromLonLat(oldSite.Location.Lon, oldSite.Location.Lat);
                (v.DataContext as MapWindowViewModel).Add1Location(sphPoint, oldSite.Name);
                (v.DataContext as MapWindowViewModel).ZoomTo(sphPoint);
            }
            (v.DataContext as MapWindowViewModel).AddNewPointHandler();

            return v;
        }

        /// <summary>
        /// Stays null unless something sets it before the dialog closes, and RequestPointLatLon
        /// returns it unchanged.
        /// </summary>
        public (double, double)? LatlonResult = null;

        /// <summary>
        /// Awaits the modal dialog's closing before reading the result, so the caller gets null
        /// when no point was chosen.
        /// </summary>
        public static async Task<(double, double)?> RequestPointLatLon(SiteModel oldSite)
        {
            var map = NewLocation4Site(oldSite);
            await map.ShowDialog(App.MainWindow);
            return map.LatlonResult;
        }


        /// <summary>
        /// Takes a snapshot of the data service's sites at call time; sites added later are not in
        /// this list.
        /// </summary>
        public static MapWindow MapViewAllSites()
        {
           var v =  new MapWindow(okVisible:false, locationServiceNeed:true, skipVM:false);
           (v.DataContext as MapWindowViewModel).InitializeOsm();
           (v.DataContext as MapWindowViewModel).InitializeMap( App.DataService.Sites.ToList());

           return v;
        }

        public static MapWindow MapView1Site(SiteModel site)
        {
            var v = new MapWindow(okVisible: false, locationServiceNeed: false, skipVM: false);
            (v.DataContext as MapWindowViewModel).InitializeOsm();
            var l = new List<SiteModel>();
            l.Add(site);
            (v.DataContext as MapWindowViewModel).InitializeMap(l);

            return v;
        }

        /// <summary>
        /// Passes an empty site list with InitializeMap's second argument set to true; the user
        /// reaches the view model only through singleGz.
        /// </summary>
        public static MapWindow MapView1GZ(UserModel gz)
        {
            var v = new MapWindow(okVisible: false, locationServiceNeed: true, singleGz:gz, skipVM: false);
            var VM = v.DataContext as MapWindowViewModel;
            var l = new List<SiteModel>();
            VM.InitializeOsm();
            VM.InitializeMap(l, true);

            return v;
        }


        /// <summary>
        /// Matches MapView1Site except that the location service is enabled.
        /// </summary>
        public static MapWindow MapView1SiteWithGZs(SiteModel site)
        {
            var v = new MapWindow(okVisible: false, locationServiceNeed: true, skipVM: false);
            (v.DataContext as MapWindowViewModel).InitializeOsm();
            var l = new List<SiteModel>();
            l.Add(site);
            (v.DataContext as MapWindowViewModel).InitializeMap(l);

            return v;
        }


        /// <summary>
        /// Combines one site with one user passed as singleGz, and sets InitializeMap's second
        /// argument to true, as MapView1GZ does.
        /// </summary>
        public static MapWindow MapView1SiteWithSentGZ(SiteModel site, UserModel gz)
        {
            var v = new MapWindow(okVisible: false, locationServiceNeed: true, singleGz: gz, skipVM: false);
            var VM = v.DataContext as MapWindowViewModel;

            VM.InitializeOsm();
            var l = new List<SiteModel>();
            l.Add(site);
            VM.InitializeMap(l, true);

            return v;
        }




        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
