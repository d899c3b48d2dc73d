/*
 * Keeps map markers for one operator and its sites in step with server packets. The constructor
 * hooks two App.ResponseService events and Stop unhooks them. Location packets arriving after
 * handling go through OnOperatorMovePacket and OnOperatorMove, which cache the operator's last
 * coordinates in _GZLat/_GZLon. Site and guard updates arriving before handling rebuild Sites and
 * SitesLocations. Both paths pair an operator container with a site container and raise
 * ArrowLocationChanged, while SitesLocationsChanged reports only the site side.
 */
using ArmCross.Models;
using ArmCross.Services.OperatorLocationService;
using System.Collections.Generic;
using System.Linq;
using ArmCross.Models.AlarmGuardModel;

namespace ArmCross.Services.SiteLocationService
{
    public class SiteLocationService : IService
    {
        private bool _HasReady;
        public bool HasReady
        {
            get => _HasReady;
            set => _HasReady = value;
        }
        /// <summary>
        /// One container per shown site; the SITE_UPD and ALARM_GUARD_UPD branches replace or
        /// rebuild it.
        /// </summary>
        public List<LocationContainer> SitesLocations { get; set; } = new List<LocationContainer>();
        public delegate void SitesLocationDelegate(LocationContainer site_cont);
        public delegate void ArrowLocationDelegate(LocationContainer gz_cont, LocationContainer site_cont);
        public event SitesLocationDelegate SitesLocationsChanged;
        public event ArrowLocationDelegate ArrowLocationChanged;
        private List<SiteModel> Sites { get; set; }
        public SiteModel SingleSite { get; set; } = null;
        public UserModel Just4GZ { get; set; } = null;
        /// <summary>
        /// Last operator coordinates seen, null until a matching location arrives; while either is
        /// null, generateContForGz yields null.
        /// </summary>
        private double? _GZLat;
        private double? _GZLon;

        public SiteLocationService(List<SiteModel> sites, SiteModel singleSite = null, UserModel just4GZ = null)
        {
            Sites = sites;
            Just4GZ = just4GZ;
            SingleSite = singleSite;
            App.ResponseService.BeforeResponseHandled += ResponseService_BeforeResponseHandled;
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }

        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            if (response.Query == "LOCATION_GET" || response.Query == "LOCATION_UPD")
            {
                OnOperatorMovePacket(packet);
            }
        }

        public void OnOperatorMove(LocationContainer newLocation)
        {
            // When no operator was given, or the location's parent id differs, the location is
            // dropped before the cache is touched.
            if (Just4GZ == null || !(Just4GZ.Id == newLocation.ParentId)) return;
            _GZLat = newLocation.Lat;
            _GZLon = newLocation.Lon;
            OnGzLocationChanged(Just4GZ, _GZLat.Value, _GZLon.Value);
        }
        public void OnOperatorMovePacket(string packet)
		{
            // A packet that does not parse, or whose model yields no container, ends here without
            // any event.
            var model = LocationOperator.ParseModel(packet);
            if (model == null) return;
            var newLocation = model.ToLocationContainer();
            if (newLocation != null)
            {
                OnOperatorMove(newLocation);
            }
		}

        public void OnGzLocationChanged(UserModel gz, double lat, double lon)
        {
            _GZLat = lat;
            _GZLon = lon;
            LocationContainer gz_cont = generateContForGz(gz, lat, lon);
            // The site side always comes from SingleSite, so it is null when there is no
            // SingleSite or it has no location.
            LocationContainer site_cont = generateContForSite(SingleSite);
            ArrowLocationChanged?.Invoke(gz_cont, site_cont);
        }
        private LocationContainer? generateContForSite(SiteModel? siteModel)
        {
            if (siteModel == null || siteModel.Location == null) return null;
            return new LocationContainer()
            {
                ParentId = siteModel.Id,
                Name = siteModel.Name,
                Lon = siteModel.Location.Lon,
                Lat = siteModel.Location.Lat,
                Time = 0
            };
        }

        private LocationContainer? generateContForGz(UserModel? gz, double? lat, double? lon)
        {
            // The operator side of an arrow event is null until both coordinates are known.
            if (lat == null || lon == null || gz == null) return null;
            return new LocationContainer()
            {
                ParentId = (int)gz.Id,
                Name = gz.Name,
                Lat = lat.Value,
                Lon = lon.Value,
                Time = 0
            };
        }

        private void ResponseService_BeforeResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            if (response.Query == "SITE_UPD")
            {
                var site = SiteModel.ParseModel(packet);
                // Only sites already in Sites are refreshed, and an update for any other id raises
                // nothing; the Sites list itself keeps the old model.
                var oldSite = Sites.FirstOrDefault(t => t.Id == site.Id);
                if (oldSite != null)
                {
                    // Removing by id before adding keeps one container per site; if the updated
                    // site has no location, the added entry and both event arguments carry null
                    // for it.
                    SitesLocations.RemoveAll(t => t.ParentId == oldSite.Id);
                    var site_cont = generateContForSite(site);
                    var gz_cont = generateContForGz(Just4GZ, _GZLat, _GZLon);
                    SitesLocations.Add(site_cont);
                    SitesLocationsChanged?.Invoke(site_cont);
                    ArrowLocationChanged?.Invoke(gz_cont, site_cont);
                }
            }
            if(response.Query == "ALARM_GUARD_UPD")
            {
                var alarm_gz = AlarmGuardModel.ParseModel(packet);
                var user = App.DataService.AlarmGuards.FirstOrDefault(t => t.OperatorId == Just4GZ?.Id);
                // Only guard updates for the watched operator are acted on.
                if(alarm_gz.OperatorId == Just4GZ?.Id)
				{

					// AlarmId 0 detaches the operator. The first site's container is built before
					// the lists are cleared, so listeners receive the site being removed along
					// with the operator's last position.
					if (alarm_gz.AlarmId == 0)
					{
						var site = Sites.FirstOrDefault();
						var site_cont = generateContForSite(site);
						var gz_cont = generateContForGz(Just4GZ, _GZLat, _GZLon);
						Sites.Clear();
						SitesLocations.Clear();
						SitesLocationsChanged?.Invoke(site_cont);
						ArrowLocationChanged?.Invoke(gz_cont, site_cont);
					}
					else
						if (Sites.Count == 0)
					{
						// Sites are loaded from the alarm only when none are held, so a non-zero
						// update while sites exist changes nothing.
						var alarm = App.DataService.Alarms.FirstOrDefault(t => t.AlarmId == alarm_gz.AlarmId);
						if (alarm != null)
						{
							Sites = new List<SiteModel>(alarm.Sites);
							// Picks the first site whose latitude and longitude are both non-zero;
							// e.g. sites at (0,0) then (55.1,37.6) yield the second. If none
							// qualifies, null is added and SingleSite becomes null.
							var site_cont = Sites.Where(t => t.Location != null && t.Location.Lat != 0 && t.Location.Lon != 0).Select(t => new LocationContainer() { Name = t.Name, ParentId = t.Id, Lat = t.Location.Lat, Lon = t.Location.Lon }).FirstOrDefault();
							var site = Sites.Where(t => t.Location != null && t.Location.Lat != 0 && t.Location.Lon != 0).FirstOrDefault();
							SitesLocations.Clear();
							SitesLocations.Add(site_cont);
							SingleSite = site;
							var site_contforsingle = generateContForSite(site);
							var gz_contforsingle = generateContForGz(Just4GZ, _GZLat, _GZLon);
							SitesLocationsChanged?.Invoke(site_contforsingle);
							ArrowLocationChanged?.Invoke(gz_contforsingle, site_contforsingle);
						}
					}
				}
            }
        }

        public void Stop()
        {
            // Without this, the shared App.ResponseService keeps calling the handlers and holds
            // the instance.
            App.ResponseService.BeforeResponseHandled -= ResponseService_BeforeResponseHandled;
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
