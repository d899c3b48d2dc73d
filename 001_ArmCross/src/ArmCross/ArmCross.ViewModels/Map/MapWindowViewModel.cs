/*
 * Backs an Avalonia map view with Mapsui. It finds the MapControl named "map" in its view, adds an
 * OpenStreetMap tile layer, and keeps separate overlay layers for sites, operators, one picked
 * location and an operator-to-site line. Operator positions arrive through OperatorLocationService
 * events, and site or line updates arrive through SiteLocationService events. Each event rebuilds
 * the matching layer by removing the previous one and adding a new in-memory layer. The Regenerate
 * methods do nothing until MapContainer is set, so InitializeOsm or the parameterless constructor
 * must run after the view is attached. Once AddNewPointHandler is called, pointer releases place a
 * marker and store the clicked latitude and longitude on the MapWindow, which OkCommand and
 * CancelCommand then close.
 */
using ArmCross.Services.OperatorLocationService;
using ArmCross.Services.SiteLocationService;
using ArmCross.ViewModels;
using ArmCross.ViewModels.Map;
using ArmCross.Views.Map;
using BruTile;
using BruTile.Cache;
using BruTile.Predefined;
using BruTile.Web;
using Mapsui.Geometries;
using Mapsui.Layers;
using Mapsui.Projection;
using Mapsui.Providers;
using Mapsui.Styles;
using Mapsui.UI.Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Controls;
using ReactiveUI;
using System;
using Point = Mapsui.Geometries.Point;
using System.IO;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using Mapsui.Styles.Thematics;
using ArmCross.Models;
using Mapsui;
using IConsole = System.Console;
using Map = Mapsui.Map;

namespace ArmCross.ViewModels.Map
{
    
    public class MapWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Each ILayer field holds the overlay currently on the map for its kind, so the matching
        /// method can remove that overlay before adding its replacement.
        /// </summary>
        OperatorLocationService operatorLocationService;
        SiteLocationService siteLocationService;
        ILayer sitesLayer ;
        ILayer carsLayer ;
        ILayer a1locationLayer;
        ILayer arrowsLayer;
        /// <summary>
        /// Set only when the view is a MapWindow. Under MapControlView it stays null, which makes
        /// OkCommand, CancelCommand and the LatlonResult update do nothing.
        /// </summary>
        MapWindow mapWindow;
        MapControlView control;

        private bool _OkVisible = false;
        /// <summary>
        /// False whenever the view model is built in view mode, whatever okVisible was passed.
        /// </summary>
        public bool OkVisible
        {
            get { return _OkVisible; }
       
           set { this.RaiseAndSetIfChanged(ref _OkVisible, value); }
        }

        private bool isNotViewMode = false;
        public bool IsNotViewMode
        {
            get { return isNotViewMode; }

            set { this.RaiseAndSetIfChanged(ref isNotViewMode, value); }
        }

        private bool _SetMark = false;
        /// <summary>
        /// One-shot request to place a marker on the next pointer release without holding Control.
        /// MapContainer_PointerReleased resets it to false after placing the marker.
        /// </summary>
        public bool SetMark
        {
            get { return _SetMark; }
            set { this.RaiseAndSetIfChanged(ref _SetMark, value); }
        }

        /// <summary>
        /// Embedded resource names for the operator and site icons. InitializeMap uses
        /// BuildingManifest, while the other generators pass the same names as literals.
        /// </summary>
        public string CarManifest
        {
            get { return "ArmCross.Assets.Images.police-car.png"; }
        }
        public string BuildingManifest
        {
            get { return "ArmCross.Assets.Images.home.png"; }
        }
       
        /// <summary>
        /// Set from the view's "map" control by the parameterless constructor or by InitializeOsm.
        /// While it is null, the Regenerate methods return early and discard the update.
        /// </summary>
        Mapsui.UI.Avalonia.MapControl MapContainer;

        /// <summary>
        /// Becomes true in ZoomTo, after which operator updates no longer recenter the map.
        /// </summary>
        bool focusedOnce = false;

        /// <summary>
        /// Looks up the map control from UserControl straight away. Any view that is not a
        /// MapWindow is taken to be a MapControlView.
        /// </summary>
        public MapWindowViewModel()
        {
            if (UserControl is MapWindow)
            {
                mapWindow = UserControl as MapWindow;
                MapContainer = mapWindow.FindControl<Mapsui.UI.Avalonia.MapControl>("map");
            }
            else
            {
                control = UserControl as MapControlView;
                MapContainer = control.FindControl<Mapsui.UI.Avalonia.MapControl>("map");
            }
        }

        /// <summary>
        /// In view mode, both OkVisible and IsNotViewMode end up false. SingleGZ is set before the
        /// handler is attached and subscriptions are sent, so every operator update that reaches
        /// RegenerateOperators is already filtered by it. MapContainer is not set here, so drawing
        /// waits for InitializeOsm.
        /// </summary>
        public MapWindowViewModel(bool okVisible, bool locationServiceNeed = true, UserModel singleGZ=null, bool viewMode = false)
        {
            OkVisible = okVisible && !viewMode;
            IsNotViewMode = !viewMode;
            if (locationServiceNeed)
            {
                this.operatorLocationService = new OperatorLocationService();
                if (singleGZ != null)
                    LocationServiceSingleGZ(singleGZ);
                operatorLocationService.OperatorsLocationsChanged += LocationService_OperatorsLocationsChanged;
                operatorLocationService.SendServerSubscriptions();
            }
        }
        /// <summary>
        /// Builds a view model that tracks one operator and one site. The RegenerateSites call
        /// draws only if MapContainer is already set, which this constructor path does not do;
        /// later SitesLocationsChanged or ArrowLocationChanged events redraw the site.
        /// </summary>
        public static MapWindowViewModel MapWindowVMWithArrow(UserModel gz, SiteModel site)
        {
            MapWindowViewModel vm = new MapWindowViewModel(okVisible:false, locationServiceNeed:true, singleGZ:gz, viewMode:false);
            vm.siteLocationService = new SiteLocationService(null, site, gz);
            vm.siteLocationService.ArrowLocationChanged += vm.SiteLocationService_ArrowLocationChanged;
            vm.siteLocationService.SitesLocationsChanged += vm.SiteLocationService_SitesLocationsChanged;
            vm.RegenerateSites(new List<LocationContainer>() {LocationContainer.FromSite(site)});
            return vm;
        }
        public void SiteLocationService_SitesLocationsChanged(LocationContainer site_cont)
        {
            RegenerateSites(new List<LocationContainer>() { site_cont });
        }
        /// <summary>
        /// Redraws the line, the site and the operator together. The operator layer is replaced by
        /// one holding only gz_cont, which still passes through the SingleGZ ParentId filter; the
        /// next OperatorsLocationsChanged replaces that layer again.
        /// </summary>
        public void SiteLocationService_ArrowLocationChanged(LocationContainer gz_cont, LocationContainer site_cont)
        {
            RegenerateArrow(gz_cont, site_cont);
            RegenerateSites(new List<LocationContainer>(){site_cont});
            RegenerateOperators(new List<LocationContainer>(){gz_cont });
        }

        /// <summary>
        /// Returns unchanged if either end is missing or the map is not ready. Otherwise the old
        /// line layer is removed before the new one is added, so repeated updates do not stack
        /// lines.
        /// </summary>
        private void RegenerateArrow(LocationContainer gz_cont, LocationContainer site_cont)
        {
            if(gz_cont == null || site_cont == null || MapContainer == null) return;
            if (arrowsLayer != null && MapContainer?.Map?.Layers != null)
                MapContainer.Map.Layers.Remove(arrowsLayer);
            this.arrowsLayer = this.GenerateArrowsLayer(gz_cont, site_cont);
            MapContainer.Map.Layers.Add(this.arrowsLayer);
            MapContainer.RefreshData();
        }

        /// <summary>
        /// Both ends are projected from degrees to spherical mercator, and FromLonLat takes
        /// longitude first. The layer holds a single two-vertex LineString drawn with the red line
        /// style.
        /// </summary>
        private ILayer GenerateArrowsLayer(LocationContainer gz_cont, LocationContainer site_cont)
        {
            Point gz_pos = Mapsui.Projection.SphericalMercator.FromLonLat(gz_cont.Lon, gz_cont.Lat);
            Point site_pos = Mapsui.Projection.SphericalMercator.FromLonLat(site_cont.Lon, site_cont.Lat);

            var features = new Features();
            var featureStyle = defaultLineStyle();

            Feature vec = new Feature();
            LineString line = new LineString();
            line.Vertices = new List<Point>()
                { new Point(gz_pos.X, gz_pos.Y), new Point(site_pos.X, site_pos.Y) };
            vec.Geometry = line;
            vec.Styles.Add(featureStyle);
            features.Add(vec);

            var layer = new Layer
            {
                Style = null,
                CRS = "EPSG:4326",
                Name = "marker1",
                DataSource = new MemoryProvider( features),
            };
            return layer;
        }

        IStyle defaultLineStyle()
        {
            var vectorStyle = new VectorStyle
            {
                Line = new Pen(Color.Red, 2),
            };
            return vectorStyle;
        }
        public void LocationServiceSingleGZ(UserModel gz)
        {
            operatorLocationService.SingleGZ = gz;
        }
        private void LocationService_OperatorsLocationsChanged()
        {
            RegenerateOperators(operatorLocationService?.OperatorsLocations);
        }

        /// <summary>
        /// When SingleGZ is set, only containers whose ParentId equals SingleGZ.Id are kept. For
        /// example, ParentIds 5, 7, 5 with SingleGZ.Id 5 keep and draw two containers. A null list,
        /// or a map that is not ready yet, leaves the current layer in place.
        /// </summary>
        private void RegenerateOperators(List<LocationContainer> operatorsLocations)
        {
            if (operatorsLocations == null || MapContainer == null) return;
            // The old layer must be removed before carsLayer is reassigned, since afterwards the
            // field no longer refers to it.
            if (this.carsLayer != null && MapContainer?.Map?.Layers != null)
                MapContainer.Map.Layers.Remove(this.carsLayer);
            if(operatorLocationService?.SingleGZ != null)
                operatorsLocations = operatorsLocations.FindAll(t => t.ParentId == operatorLocationService.SingleGZ.Id);
            this.carsLayer = this.GenerateCarIconsLayer(operatorsLocations);
            MapContainer.Map.Layers.Add(this.carsLayer);
            MapContainer.RefreshData();
            // Until ZoomTo has run once, the first kept container becomes the focus. An empty
            // filtered list draws an empty layer and leaves focusedOnce false, so a later update
            // can still focus.
            if (!focusedOnce)
            {
                var oper = operatorsLocations.FirstOrDefault();
                if (oper != null)
                {
                    // Stored positions are in degrees and are projected to map coordinates before
                    // zooming, like every other point placed on this map.
                    Point wp = Mapsui.Projection.SphericalMercator.FromLonLat(oper.Lon, oper.Lat);
                    ZoomTo(wp);
                }
            }
        }
        
        /// <summary>
        /// Replaces the site layer with icons for the given list. A one-element list, as the site
        /// service handlers pass, leaves only that site on the map.
        /// </summary>
        private void RegenerateSites(List<LocationContainer> siteLocations)
        {
            if (siteLocations == null || MapContainer == null) return;

            if (sitesLayer != null && MapContainer?.Map?.Layers != null)
                MapContainer.Map.Layers.Remove(this.sitesLayer);
            this.sitesLayer = this.GenerateIconsLayer(siteLocations, "ArmCross.Assets.Images.home.png");
            MapContainer.Map.Layers.Add(this.sitesLayer);
            MapContainer.RefreshData();
        }

        private void RegenerateBindedSiteOperator(LocationContainer siteLocation, LocationContainer operatorLocation)
        {

        }

        /// <summary>
        /// Must run after UserControl is attached. It resolves MapContainer the same way the
        /// parameterless constructor does, then adds the tile layer below any overlays added
        /// afterwards.
        /// </summary>
        public void InitializeOsm()
        {
            if (UserControl is MapWindow)
            {
                mapWindow = UserControl as MapWindow;
                MapContainer = mapWindow.FindControl<Mapsui.UI.Avalonia.MapControl>("map");
            }
            else
            {
                control = UserControl as MapControlView;
                MapContainer = control.FindControl<Mapsui.UI.Avalonia.MapControl>("map");
            }
            var httpTileSource = new HttpTileSource(new GlobalSphericalMercator(0, 18),
                "https://tile.openstreetmap.org/{z}/{x}/{y}.png");
            // The client carries a fixed User-Agent header, and every tile request goes through it
            // via HttpClientTileSource.
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("User-Agent", new List<string>() { "CrossArm" });



            var attrib = new BruTile.Attribution("© OpenStreetMap contributors", "https://www.openstreetmap.org/copyright");
            // The {s} placeholder in the URL template is filled with one of the listed server
            // nodes.
            var tile_source = new HttpClientTileSource(
                client,
                new GlobalSphericalMercator(),
                "https://{s}.tile.openstreetmap.org/{z}/{x}/{y}.png",
                new[] { "a", "b", "c" },
                name: "OpenStreetMap",
                attribution: attrib);

            // Added before RegenerateOperators below, so the operator icons are drawn above the
            // tiles.
            ILayer tile_layer = new TileLayer(tile_source) { Name = "OpenStreetMap" };
                MapContainer.Map.Layers.Add(tile_layer);
            // the squads' places that came before the map was ready
            RegenerateOperators(operatorLocationService?.OperatorsLocations);

        }

        /// <summary>
        /// Adapts HttpTileSource so its downloads use a supplied HttpClient. ClientFetch is passed
        /// to the wrapped source as its fetch delegate, and Schema, Name, Attribution and GetTile
        /// are forwarded unchanged.
        /// </summary>
        internal class HttpClientTileSource : ITileSource
        {
            private readonly HttpClient _HttpClient;
            private readonly HttpTileSource _WrappedSource;

            public HttpClientTileSource(HttpClient httpClient, ITileSchema tileSchema, string urlFormatter, IEnumerable<string> serverNodes = null, string apiKey = null, string name = null, IPersistentCache<byte[]> persistentCache = null, Attribution attribution = null)
            {

                // A null client throws here rather than at the first tile fetch.
                _HttpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
                _WrappedSource = new HttpTileSource(tileSchema, urlFormatter, serverNodes, apiKey, name, persistentCache, ClientFetch, attribution);
            }

            public ITileSchema Schema => _WrappedSource.Schema;
            public string Name => _WrappedSource.Name;
            public Attribution Attribution => _WrappedSource.Attribution;

            public byte[] GetTile(TileInfo tileInfo)
            {
                return _WrappedSource.GetTile(tileInfo);
            }
            /// <summary>
            /// Blocks on the async download and returns the tile bytes. ConfigureAwait(false) keeps
            /// the continuation off any captured synchronization context, and
            /// GetAwaiter().GetResult() rethrows a failed request's own exception rather than
            /// wrapping it in an AggregateException.
            /// </summary>
            byte[] ClientFetch(Uri uri)
            {
                return _HttpClient.GetByteArrayAsync(uri).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }
        /// <summary>
        /// Closes the window and leaves LatlonResult as the last marker click set it.
        /// </summary>
        public void OkCommand()
        {
            if (mapWindow != null)
            mapWindow.Close();
           
          
        }
        /// <summary>
        /// Clears LatlonResult before closing, so the window reports no chosen position.
        /// </summary>
        public void CancelCommand()
        {
            if (mapWindow != null)
            { 
                mapWindow.LatlonResult = null;
                mapWindow.Close();
            }


        }

        /// <summary>
        /// wp must already be in map coordinates, because Generate1LocationLayer places it without
        /// projection, and a null name gives the default label. The call replaces any marker set
        /// earlier here or by a click.
        /// </summary>
        public void Add1Location(Point wp, string name)
        {
            if (this.a1locationLayer != null)
                MapContainer.Map.Layers.Remove(this.a1locationLayer);
            this.a1locationLayer = this.Generate1LocationLayer(wp, name);
            MapContainer.Map.Layers.Add(this.a1locationLayer);
            MapContainer.RefreshData();
        }

        /// <summary>
        /// Zoom level 9 is applied before centering. Setting focusedOnce stops RegenerateOperators
        /// from refocusing later.
        /// </summary>
        public void ZoomTo(Point wp)
        {
            MapContainer.Navigator.ZoomTo(9);
            MapContainer.Navigator.CenterOn(wp);
            focusedOnce = true;
        }

        /// <summary>
        /// Clicks are not handled until this is called, and MapContainer must already be set.
        /// </summary>
        public void AddNewPointHandler() => MapContainer.PointerReleased += MapContainer_PointerReleased;

        /// <summary>
        /// Turns the release position from control pixels into a world position via GetMapInfo,
        /// then into degrees. ToLonLat returns X as longitude and Y as latitude, so LatlonResult is
        /// stored as (Y, X), latitude first.
        /// </summary>
        private void MapContainer_PointerReleased(object sender, PointerReleasedEventArgs e)
        {
            var currentPoint = e.GetCurrentPoint(MapContainer).Position;
            Point wp = MapContainer.GetMapInfo(new Mapsui.Geometries.Point(currentPoint.X, currentPoint.Y)).WorldPosition;
            var lat_long = Mapsui.Projection.SphericalMercator.ToLonLat(wp.X, wp.Y);

            // Control held or SetMark set places the marker, and Alt alone recenters at zoom 9.
            // Control wins when both keys are held, and any other release does nothing.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || SetMark)
            {
                if (this.a1locationLayer != null)
                    MapContainer.Map.Layers.Remove(this.a1locationLayer);
                this.a1locationLayer = this.Generate1LocationLayer(wp);
                MapContainer.Map.Layers.Add(this.a1locationLayer);
                MapContainer.RefreshData();
                if (mapWindow != null)
                    mapWindow.LatlonResult = (lat_long.Y, lat_long.X);

                SetMark = false;
            }
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
                MapContainer.Navigator.NavigateTo(wp, 9);
        }
        /// <summary>
        /// Builds a one-feature layer at worldPosition with the given icon resource and a label.
        /// The position is used as is, so it must already be in map coordinates.
        /// </summary>
        private ILayer Generate1LocationLayer(Point worldPosition, string name = null, string icon_name = "ArmCross.Assets.Images.home.png")
        {

            Stream stream = this.GetType().Assembly.GetManifestResourceStream(icon_name);

            var bitmapId = BitmapRegistry.Instance.Register(stream);

            var imgSty = defaultImageStyle(bitmapId);

            var labelSty = defaultLabelStyle();


            var features = new Features();

            var vec = new Feature();
            var pos = worldPosition;
            vec.Geometry = pos;
            vec.Styles.Add(labelSty);
            vec.Styles.Add(imgSty);
            if (name != null)
                vec["Label"] = name;
            else
                vec["Label"] = "Новое местоположение";
            features.Add(vec);

            ILayer layer = new Layer
            {
                Style = null,
                CRS = "EPSG:4326",
                Name = "marker1",
                DataSource = new MemoryProvider(features),
            };
            return layer;
        }
        /// <summary>
        /// Needs MapContainer set, since it is used here without a null check. The start position
        /// is kept as (latitude, longitude) and becomes Map.Home, which navigates there at zoom 9.
        /// </summary>
        public void InitializeMap(List<SiteModel> sites,  bool focusGZ = false)
        {
            List<LocationContainer> locations = new List<LocationContainer>();
            if(sites == null) return;
            // Aggregate fills locations in place and returns the same list, skipping sites that
            // are null or have no Location.
            sites.Aggregate(locations, (cont, site) => {
                if(site != null && site.Location != null)
                    cont.Add(new LocationContainer() { Name= site.Name, Lat = site.Location.Lat, Lon = site.Location.Lon  });
                    
                return cont; });

            System.ValueTuple<double, double>? latLon = null;
            if (focusGZ)
            {
                if (latLon == null)
                    latLon = (55.8310307, 49.0670806);
            }
            else
            {
                // A coordinate of exactly 0 counts as unset: for locations (0, 49.1) and (55.8,
                // 49.0), the second is chosen. With no valid location, or when focusGZ is true,
                // the fixed default pair is used.
                var realLocation = locations.Where(t=> t.Lat != 0 && t.Lon != 0).FirstOrDefault();
                if(realLocation!=null)
                {
                    latLon = (realLocation.Lat, realLocation.Lon);

                }
                else
                {
                    latLon = (55.8310307, 49.0670806);
                }
            }

            this.sitesLayer = this.GenerateIconsLayer(locations, this.BuildingManifest);
            // Item2 is longitude and Item1 is latitude, matching FromLonLat's longitude-first
            // order.
            MapContainer.Map.Home = n => n.NavigateTo(Mapsui.Projection.SphericalMercator.FromLonLat(latLon.Value.Item2, latLon.Value.Item1), 9);

            MapContainer.Map.Layers.Add(this.sitesLayer);
            MapContainer.RefreshData();
        }

        /// <summary>
        /// Draws the bitmap registered under bitmapId, sized in screen pixels so icons keep their
        /// size across zoom levels.
        /// </summary>
        private ImageStyle defaultImageStyle(int bitmapId)
        {
            var imgSty = new ImageStyle
            {
                UnitType = UnitType.Pixel,
                SymbolScale = 0.6,
                SymbolRotation = 0.2,
                BitmapId = bitmapId,
                Outline = null,
                Fill = null,
            };
            return imgSty;
        }

        /// <summary>
        /// Reads each feature's text from its "Label" field, which every generator here sets, and
        /// draws it in black offset by (0, 15) from the point.
        /// </summary>
        private LabelStyle defaultLabelStyle()
        {
            var labelSty = new LabelStyle
            {
                Offset = new Offset(0, 15),
                LabelColumn = "Label",
                Text = "text",
                ForeColor = new Color(0, 0, 0, 255),
            };
            return labelSty;
        }

        /// <summary>
        /// Registers the icon stream and uses the returned id for the image style. Each location
        /// becomes a point feature that carries both the label and the icon style, so both are
        /// drawn; an empty list gives an empty layer.
        /// </summary>
        private ILayer GenerateIconsLayer(List<LocationContainer> locations, string iconManifest)
        {

            Stream stream = this.GetType().Assembly.GetManifestResourceStream(iconManifest);

            var bitmapId = BitmapRegistry.Instance.Register(stream);

            var imgSty = defaultImageStyle(bitmapId);

            var labelSty = defaultLabelStyle();


            var features = new Features();

            foreach (var loc in locations)
            {
                var vec = new Feature();
                Point pos = Mapsui.Projection.SphericalMercator.FromLonLat(loc.Lon, loc.Lat);
                vec.Geometry = pos;
                vec.Styles.Add(labelSty);
                vec.Styles.Add(imgSty);
                vec["Label"] = loc.Name;
                features.Add(vec);
            }


            ILayer layer = new Layer
            {
                Style = null,
                CRS = "EPSG:4326",
                Name = "marker1",
                DataSource = new MemoryProvider(features),
            };
            return layer;
        }

        /// <summary>
        /// Same construction as GenerateIconsLayer with the car icon fixed; RegenerateOperators
        /// uses it for operator positions.
        /// </summary>
        private ILayer GenerateCarIconsLayer(List<LocationContainer> locations)
        {
            Stream stream = this.GetType().Assembly.GetManifestResourceStream("ArmCross.Assets.Images.police-car.png");
      
            var bitmapId = BitmapRegistry.Instance.Register(stream);

            var imgSty = defaultImageStyle(bitmapId);
            var labelSty = defaultLabelStyle();

            var features = new Features();

            foreach (var loc in locations)
            {
                var vec = new Feature();
                Point pos = Mapsui.Projection.SphericalMercator.FromLonLat(loc.Lon, loc.Lat);
                vec.Geometry = pos;
                vec.Styles.Add(labelSty);
                vec.Styles.Add(imgSty);
                vec ["Label"] = loc.Name;
                features.Add(vec);
            }


            ILayer layer = new Layer
            {
                Style = null,
                CRS = "EPSG:4326",
                Name = "marker1",
                DataSource = new MemoryProvider(features),
            };
            return layer;
        }

        /// <summary>
        /// Same construction as GenerateIconsLayer with the home icon fixed.
        /// </summary>
        private ILayer GenerateSiteIconsLayer(List<LocationContainer> locations)
        {
     
            Stream stream = this.GetType().Assembly.GetManifestResourceStream("ArmCross.Assets.Images.home.png");

            var bitmapId = BitmapRegistry.Instance.Register(stream);

            var imgSty = defaultImageStyle(bitmapId);
            var labelSty = defaultLabelStyle();

            var features = new Features();

            foreach (var loc in locations)
            {
                var vec = new Feature();
                Point pos = Mapsui.Projection.SphericalMercator.FromLonLat(loc.Lon, loc.Lat);
                vec.Geometry = pos;
                vec.Styles.Add(labelSty);
                vec.Styles.Add(imgSty);
                vec["Label"] = loc.Name;
                features.Add(vec);
            }


            ILayer layer = new Layer
            {
                Style = null,
                CRS = "EPSG:4326",
                Name = "marker1",
                DataSource = new MemoryProvider(features),
            };
            return layer;
        }


        /// <summary>
        /// Builds a single labelled car feature at a fixed coordinate. Unlike the shared styles,
        /// its label style turns on CollisionDetection.
        /// </summary>
        private ILayer GenerateCarIconsLayer()
        {
            var assembly = this.GetType().Assembly;
            Stream stream = this.GetType().Assembly.GetManifestResourceStream("ArmCross.Assets.Images.police-car.png");
            var bitmapId = BitmapRegistry.Instance.Register(stream);

            var imgSty = new ImageStyle
            {
                UnitType = UnitType.Pixel,
                SymbolScale = 0.6,
                SymbolRotation = 0.2,
                BitmapId = bitmapId,
                Outline = null,
                Fill = null,
            };


            var labelSty = new LabelStyle
            {
                Offset = new Offset(0, 15),
                LabelColumn = "Label",
                Text = "test",
                ForeColor = new Color(0, 0, 0, 255),
                CollisionDetection = true,
            };

            var vec1 = new Feature();
            // FromLonLat takes longitude first, so 49.0670806 is the longitude here.
            Point pos = Mapsui.Projection.SphericalMercator.FromLonLat(49.0670806, 55.8310307);
            vec1.Geometry = pos;
            vec1.Styles.Add(labelSty);
            vec1.Styles.Add(imgSty);
            vec1["Label"] = "ГЗ №1";

            // the feature now has two styles. Both will symbolize the feature
            var features = new Features();
            features.Add(vec1);

            ILayer layer = new Layer
            {
                Style = null,
                CRS = "EPSG:4326",
                Name = "marker1",
                DataSource = new MemoryProvider(features),
            };
            return layer;
        }


        /// <summary>
        /// Same pattern as the parameterless GenerateCarIconsLayer, with the home icon and its own
        /// fixed coordinate and label.
        /// </summary>
        private ILayer GenerateHomeIconsLayer()
        {
            var assembly = this.GetType().Assembly;
            Stream stream = this.GetType().Assembly.GetManifestResourceStream("ArmCross.Assets.Images.home.png");
            var bitmapId = BitmapRegistry.Instance.Register(stream);

            var imgSty = new ImageStyle
            {
                UnitType = UnitType.Pixel,
                SymbolScale = 0.6,
                SymbolRotation = 0.2,
                BitmapId = bitmapId,
                Outline = null,
                Fill = null,
               
            };

            var labelSty = new LabelStyle
            {
                Offset = new Offset(0, 15),
                LabelColumn = "Label",
                Text = "test",
                ForeColor = new Color(0, 0, 0, 255),
                CollisionDetection = true,
            };

            var vec1 = new Feature();
            Point pos = Mapsui.Projection.SphericalMercator.FromLonLat(49.0660806, 55.8304307);
            vec1.Geometry = pos;
            vec1.Styles.Add(labelSty);
            vec1.Styles.Add(imgSty);
            vec1["Label"] = "Объект №1";

            // the feature now has two styles. Both will symbolize the feature
            var features = new Features();
            features.Add(vec1);

            ILayer layer = new Layer
            {
                Style = null,
                CRS = "EPSG:4326",
                Name = "marker1",
                DataSource = new MemoryProvider(features),
            };
            return layer;
        }
    }
}
