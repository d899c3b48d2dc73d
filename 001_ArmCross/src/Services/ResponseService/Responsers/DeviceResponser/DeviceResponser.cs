/*
 * Applies the device packets to DataService: the full list, single additions, removals and
 * firmware changes, the links of devices to sites, and the section and zone changes.
 * ResponseService makes a new instance for each packet and sets Packet and EmptyResponse before it
 * calls the method, so nothing carries over between packets. CacheService has already been given
 * the same packet by then. Only the site-link handlers go through OnUI; the others call
 * DataService on the thread that handles the packet.
 */
using System.Linq;
using ArmCross.Models;

namespace ArmCross.Services.ResponseService.Responsers.DeviceResponser
{
    /// <summary>
    /// Devices, their links to sites (DEVICE_SITES) and their sections and zones
    /// </summary>
    public class DeviceResponser : Responser
    {
        [Response("DEVICES")]
        public void GetDevices()
        {
            var devices = DozorDataItems<DeviceModel>.ParseModels(Packet);
            // The list is taken only when the header's Result is positive and the payload parsed.
            if (EmptyResponse.Result > 0 && devices != null) App.DataService.FillDevices(devices);
        }

        [Response("DEVICE_ADD")]
        public void AddDevice() => App.DataService.AddDevice(DozorResponseModel<DeviceModel>.ParseModel(Packet));

        [Response("DEVICE_RMV")]
        public void RemoveDevice()
        {
            var model = DozorResponseModel<DeviceModel>.ParseModel(Packet);
            var device = model == null ? null : App.DataService.Devices.FirstOrDefault(d => d.Id == model.Id);
            if (device != null) App.DataService.DelDevice(device);
        }

        [Response("DEVICE_FW_UPD")]
        public void UpdateFirmware()
        {
            var model = DozorResponseModel<DeviceFW>.ParseModel(Packet);
            if (model != null) App.DataService.UpdateDeviceFW(model);
        }

        [Response("DEVICE_SITES")]
        public void GetDeviceSites()
        {
            var links = DozorDataItems<DeviceSiteModel>.ParseModels(Packet);
            if (EmptyResponse.Result > 0) OnUI(() => App.DataService.FillDeviceSites(links));
        }

        [Response("DEVICE_SITE_UPD")]
        public void UpdateDeviceSite()
        {
            var model = DozorResponseModel<DeviceSiteModel>.ParseModel(Packet);
            if (model != null) OnUI(() => App.DataService.DeviceSiteUpdate(model));
        }

        [Response("DEVICE_SITE_RMV")]
        public void RemoveDeviceSite()
        {
            var model = DozorResponseModel<DeviceSiteModel>.ParseModel(Packet);
            if (model == null) return;
            OnUI(() =>
            {
                // The lookup runs inside the action, so it sees DeviceSites after any UI actions
                // queued before it, such as a DEVICE_SITES fill. An Id that is not in the list
                // removes nothing.
                var link = App.DataService.DeviceSites.FirstOrDefault(ds => ds.Id == model.Id);
                if (link != null) App.DataService.DeviceSiteRemove(link);
            });
        }

        [Response("SECTION_ZONE_UPD")]
        public void UpdateSectionZone()
        {
            // Sections and zones both arrive in the DeviceSiteModel shape, and
            // DataService.SectionZoneUpdate tells one from the other.
            var model = DozorResponseModel<DeviceSiteModel>.ParseModel(Packet);
            if (model != null) App.DataService.SectionZoneUpdate(model);
        }

        [Response("SECTION_ZONE_RMV")]
        public void RemoveSectionZone()
        {
            var model = DozorResponseModel<DeviceSiteModel>.ParseModel(Packet);
            if (model != null) App.DataService.SectionZoneRemove(model);
        }
    }
}
