/*
 * Applies the site packets to DataService: the full list, single updates and removals, and the
 * cameras bound to zones.
 */
using System.Linq;
using ArmCross.Models;
using ArmCross.Models.CameraModel;

namespace ArmCross.Services.ResponseService.Responsers.SiteResponser
{
    public class SiteResponser : Responser
    {
        [Response("SITES")]
        public void GetSites()
        {
            var sites = DozorDataItems<SiteModel>.ParseModels(Packet);
            if (EmptyResponse.Result <= 0 || sites == null) return;

            // While preloading, OnUI runs this fill at once, but the loop below is always queued
            // to the UI thread, so it runs later in either case.
            OnUI(() => App.DataService.FillSites(sites));
            // after the devices (FillDevices runs on the UI thread): the sites' devices share their states
            App.ShellService.AddAction(() =>
            {
                foreach (var site in sites)
                {
                    for (int i = 0; i < site.Devices.Count; i++)
                    {
                        var device = site.Devices[i];
                        SiteModel.ProcessingModel(ref device, site);
                    }
                }
            });
        }

        [Response("SITE")]
        [Response("SITE_UPD")]
        public void UpdateSite()
        {
            // SITE and SITE_UPD share this path. It runs on the packet-handling thread and checks
            // only Result.
            if (EmptyResponse.Result > 0) App.DataService.SiteUpdateHandler(SiteModel.ParseModel(Packet));
        }

        // the cameras bound to the sites' zones (CamerasViewModel binds them with IV_BIND_CAM)
        [Response("IV_GET_RELATIONS")]
        public void GetCameraRelations()
        {
            var relations = CameraRelationModel.ParseModels(Packet);
            if (EmptyResponse.Result <= 0 || relations == null) return;
            OnUI(() =>
            {
                // A relation sets CameraId on each zone, across all sites, that matches its
                // device, section and zone ids. A relation with no match changes nothing.
                foreach (var relation in relations)
                    foreach (var zone in App.DataService.Sites.SelectMany(s => s.Devices).Where(d => d.Id == relation.DeviceId)
                        .SelectMany(d => d.Sections).Where(s => s.Id == relation.SectionId).SelectMany(s => s.Zones).Where(z => z.Id == relation.ZoneId))
                        zone.CameraId = relation.CameraId;
            });
        }

        [Response("SITE_RMV")]
        public void RemoveSite()
        {
            var model = SiteModel.ParseModel(Packet);
            // A site is removed by Id; an Id that is not in Sites is ignored.
            var site = model == null ? null : App.DataService.Sites.FirstOrDefault(s => s.Id == model.Id);
            if (site != null) App.DataService.DelSite(site);
        }
    }
}
