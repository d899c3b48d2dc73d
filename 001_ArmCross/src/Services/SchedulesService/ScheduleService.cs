/*
 * Builds schedule requests from the caller's values and passes them to App.RequestService,
 * returning whatever number that service returns for each request.
 */
using Avalonia;
using Avalonia.Platform;
using Avalonia.Threading;
using ArmCross.Models;
using ArmCross.Views;
using Avalonia.Controls;
using ArmCross.ViewModels;
using ReactiveUI;
using System.Linq;
using System.Collections.Generic;
using ArmCross.Services.RequestService;
using ArmCross.Services.UIService;
using System.Collections.ObjectModel;
using Dock.Model.Core;
using System.Net.Http;
using Newtonsoft.Json;
using ArmCross.Services.ConfigurationService;
using ArmCross.Models.ScheduleEntryModel;

namespace ArmCross.Services.SchedulesService
{
    public class ScheduleService
    {
        public long RequestSchedulePeriods(int scheduleId)
        {
            // A negative id sends no request and returns -1, so the cast to uint below only ever
            // sees 0 or more.
            if (scheduleId < 0) return -1;
            return App.RequestService.GetSchedulePeriods((uint)scheduleId);
        }

        /// <summary>
        /// The entries are copied into a list before packing, so the request holds a snapshot of
        /// the collection. The fields are sent as P1 to P4 in the order entries, name, domainId
        /// (default 0), isTemplate (default 1).
        /// </summary>
        public long AddSchedule(ObservableCollection<ScheduleEntryModel.ScheduleEntry> entrys, string name, uint domainId = 0, int isTemplate = 1)
        {
            var list = entrys.ToList();
            var packetData = new { P1 = list, P2 = name, P3 = domainId, P4 = isTemplate };
            return App.RequestService.AddSchedulePeriods(packetData);
        }

        public long SetSchedule(int scheduleId, uint deviceId, uint sectionId, int zoneId = 0)
        {
            Dictionary<string, object> requestData = new Dictionary<string, object>();
                requestData.Add("device_id", deviceId);
                requestData.Add("device_section", sectionId);
            // The "zone" key is added only for a nonzero zoneId. For example, (5, 10, 2) sends
            // device_id 10, device_section 2 and schedule_id 5 with no zone key.
            if(zoneId != 0) requestData.Add("zone", zoneId);
                requestData.Add("schedule_id", scheduleId);
            return App.RequestService.SetSchedule(requestData);
        }
    }
}
