using System.Collections.Generic;
using ArmCross.Models;

namespace ArmCross.Services.ResponseService.Responsers.EventResponser
{
    /// <summary>
    /// Events: the journal pages and the affects of the preload, the events the devices send, affects ended
    /// </summary>
    public class EventResponser : Responser
    {
        /// <summary>
        /// Descriptions of the events (classes) and their states placed on the sites, devices, sections and zones
        /// </summary>
        public static void ProcessEvents(List<EventModel> events)
        {
            App.ClassesService.ProcessingEvents(ref events);
            App.AffectService.ProcessingAffects(events);
        }

        internal static void SetFields(List<EventModel> events)
        {
            var domainsCheckIn = new List<DomainModel>();
            foreach (var ev in events)
                ev.SetFields(ref domainsCheckIn);
        }

        [Response("EVENTS")]
        public void GetEvents()
        {
            if (EmptyResponse.Result <= 0) return;
            var events = EventModel.ParseModels(Packet) ?? new List<EventModel>();

            // the reply to the preloader's request of the current affects
            if (EmptyResponse.Id == App.ShellService.requestingAffects)
            {
                App.ShellService.requestingAffects = null;
                App.DataService.tempAffects = events;
                if (!App.ConfigurationService.App_TakeEvents)
                {
                    // no journal: only the states they put on the objects
                    SetFields(events);
                    ProcessEvents(events);
                    return;
                }
            }

            // kept while preloading; DataService.CollectEvents processes them at its end
            if (!App.DataService.preloading)
            {
                SetFields(events);
                ProcessEvents(events);
            }
            OnUI(() => App.DataService.FillEvents(events));
        }

        [Response("EVENT")]
        public void GetEvent()
        {
            var ev = EventModel.ParseModel(Packet);
            if (ev == null) return;

            var events = new List<EventModel> { ev };
            SetFields(events);
            App.ClassesService.ProcessingEvents(ref events);
            App.AffectService.ProcessingAlarmAffect(ev);
            App.AffectService.ProcessingAffect(ev);

            if (App.ConfigurationService.App_TakeEvents && App.DataService.CheckEventsForHidden(events).Count > 0)
                App.DataService.AddEvent(ev);
        }

        [Response("AFFECT_RMV")]
        public void RemoveAffect()
        {
            var model = DozorResponseModel<AffectRmvModel>.ParseModel(Packet);
            if (model != null) App.AffectService.ProcessingRemoveAffect(model);
        }
    }
}
