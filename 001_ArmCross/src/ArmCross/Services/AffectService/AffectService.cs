/*
 * Keeps ordered lists of affects (event records) on sites, devices, sections and zones, and sets
 * each object's colour memory from the first affect in its list. Live events come in through
 * ProcessingAffect, ProcessingAlarmAffect and ProcessingRemoveAffect. These queue work on
 * App.ShellService and then spread from the event's device to its sites, sections and zones.
 * ProcessingAffects is the bulk entry: it replays class-4 events per device in id order, seeds
 * fixed class-99 affects on sections, then applies each event. PlaceAffect, PlaceAffectOnSite and
 * RemoveAffect share one Mutex around their list edits, and SectionDisarmLogic re-derives a
 * section's class-99 affects after a change. A handler on saved configuration adds or strips site
 * affects above class 4.
 */
using ArmCross.Extentions;
using ArmCross.Models;
using Avalonia.Media;
using NetCoreAudio;
using ArmCross.Extentions.CollectionExtentions;
using System;
using System.Reactive;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Newtonsoft.Json.Serialization;
using Avalonia.Controls;
namespace ArmCross.Services.AffectService
{
    /// <summary>
    /// Service that inserts affects into IAffected lists in a ranked order, removes them by id, and
    /// spreads them through the site, device, section and zone hierarchy held by App.DataService.
    /// </summary>
    public class AffectService : IService
    {
        #region Fields

        /// <summary>
        /// Shared by PlaceAffect, PlaceAffectOnSite and RemoveAffect; each waits at most 1000 ms
        /// for it and logs and skips the edit on timeout. Mutex is re-entrant for the thread that
        /// owns it.
        /// </summary>
        private Mutex affectMutex;
        /// <summary>
        /// Set true by the constructor and false by Stop; within this class it is only written,
        /// never read.
        /// </summary>
        public bool HasReady { get; set; } = false;
        #endregion

        #region Props

        /// <summary>
        /// Starts empty; within this class it is only read, by the two lookup helpers below.
        /// </summary>
        public List<AffectedObject> AffectedObjects;
        #endregion

        #region Refunds
        /// <summary>
        /// True when an entry matches all four ids exactly. Omitted ids default to 0, so they must
        /// be 0 in the entry and do not act as wildcards. A null type matches any area; otherwise
        /// only the simple Name of the area's runtime type is compared.
        /// </summary>
        private bool hasExistInCollection(IAffected affectedObject, uint deviceId = 0, uint sectionId = 0, uint zoneId = 0, uint siteId = 0,
            Type type = null)
        {
            return AffectedObjects.Any(it => it.DeviceId == deviceId && it.SectionId == sectionId && it.ZoneId == zoneId && it.SiteId == siteId &&
            (type == null ? true : type.Name.CompareTo(it.AffectedArea.GetType().Name) == 0));
        }

        /// <summary>
        /// Uses the same matching as hasExistInCollection but returns the first hit's AffectedArea.
        /// It throws KeyNotFoundException when nothing matches, so callers should test with
        /// hasExistInCollection first.
        /// </summary>
        private IAffected getFromCollection(uint deviceId = 0, uint sectionId = 0, uint zoneId = 0, uint siteId = 0, Type type = null)
        {
            var obj = AffectedObjects.FirstOrDefault(it => it.DeviceId == deviceId && it.SectionId == sectionId && it.ZoneId == zoneId && it.SiteId == siteId &&
            (type == null ? true : type.Name.CompareTo(it.AffectedArea.GetType().Name) == 0));

            if (obj == null)
                throw new KeyNotFoundException("Not found in collection");

            return obj.AffectedArea;
        }
        #endregion

        /// <summary>
        /// Only clears the flag; the lists and the configuration subscription stay as they are.
        /// </summary>
        public void Stop()
        {
            HasReady = false;
        }

        public AffectService()
        {
            affectMutex = new Mutex();
            HasReady = true;
            AffectedObjects = new List<AffectedObject>();

            // Requires App.ConfigurationService to exist before this service is built; the
            // finalizer removes this handler.
            App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;
         }

        #region Processing
        /// <summary>
        /// Live handler for class-4 events that list sections in JData. Active == 1 places the
        /// event on the listed sections, then on the device when all its detector-1 sections carry
        /// an active class-4 affect, then on each site whose devices all carry one. Any other
        /// Active value removes the first active class-4 affect from the sections, the device and
        /// its sites.
        /// </summary>
        public void ProcessingAlarmAffect(EventModel aff)
        {
            if (aff.Class == 4 && aff.JData != null &&
                aff.JData.Sections.Count > 0)
            {
                // Device and section list are resolved on the calling thread and captured by the
                // queued action.
                var _device = App.DataService.Devices.FirstOrDefault(it => it.Id == aff.DeviceId);
                // Keeps the device's sections whose Id appears in JData.Sections; ids with no
                // matching section are dropped silently.
                var _sections = _device.Sections.Where(_sec => aff.JData.Sections.Any(it => it == _sec.Id)).ToList();

                App.ShellService.AddAction(() =>
                {
                    if (aff.Active == 1)
                    {
                        for (int i = 0; i < _sections.Count; i++)
                        {
                            IAffected _secAff = _sections[i];
                            // Placing first matters: SectionDisarmLogic reads the class-4 affect
                            // just added to decide whether to drop the section's class-99 reason-1
                            // affect.
                            PlaceAffect(ref _secAff, aff);
                            SectionDisarmLogic(_sections[i]);
                        }
                        bool _disarmedSite = false;

                        // All() over an empty set is true, so a device with no detector-1 sections
                        // gets the affect on any activation. Example: sections with Detector 1, 1,
                        // 2 need both detector-1 sections to hold an active class-4 affect.
                        if (_device.Sections.Where(s => s.Detector == 1).All(s => s.Affects.Any(ev => ev.Class == 4 && ev.Active == 1)))
                        {
                            IAffected _devAff = _device;
                            PlaceAffect(ref _devAff, aff);

                            // Each site of the device re-runs its own disarm logic after the
                            // device list changes.
                            foreach (var site in _device.Sites)
                                site.SiteDisarmLogic();

                            _disarmedSite = true;
                        }
                        if (_disarmedSite)
                        {
                            // Every site that contains this device; the trailing Select is an
                            // identity projection.
                            var _affectedSites = App.DataService.Sites.Where(it => it.Devices.Any(d => d.Id == aff.DeviceId)).Select(d => d);

                            foreach (var _site in _affectedSites)
                            {
                                // A site gets the affect only when every device in it holds an
                                // active class-4 affect. Example: site with devices A and B, only
                                // A armed, stays unchanged.
                                if (_site != null && _site.Devices.All(dev => dev.Affects.Any(ev => ev.Class == 4 && ev.Active == 1)))
                                {
                                    IAffected _siteAff = _site;
                                    // Site placement uses PlaceAffectOnSite, which matches
                                    // existing entries by device and description rather than by
                                    // zone.
                                    PlaceAffectOnSite(ref _siteAff, aff);

                                    // Recomputes the site's colour after its list has changed.
                                    _site.UpdateColor();
                                }
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < _sections.Count; i++)
                        {
                            var _section = _sections[i];
                            // Null when the section holds no active class-4 affect; RemoveAffect
                            // ignores a null event, but SectionDisarmLogic still runs.
                            var _evSafetyRm = _section.Affects.FirstOrDefault(a => a.Class == 4 && a.Active == 1);
                            IAffected _secAff = _section;
                            RemoveAffect(ref _secAff, _evSafetyRm);
                            SectionDisarmLogic(_sections[i]);
                        }

                            // Unlike the activation branch, the device is cleared without checking
                            // its other detector-1 sections.
                            var rm = _device.Affects.FirstOrDefault(it => it.Class == 4 && it.Active == 1);
                            IAffected _devAff = _device;
                            RemoveAffect(ref _devAff, rm);
                            foreach (var site in _device.Sites)
                                site.SiteDisarmLogic();

                            var _sites = App.DataService.Sites.Where(it => it.Devices.Any(d => d.Id == aff.DeviceId)).Select(d => d);

                            foreach (var _site in _sites)
                            {
                                if (_site != null)
                                {
                                    // Only the first active class-4 affect per site is removed, so
                                    // a site holding several from different devices keeps the
                                    // rest.
                                    if (_site.Affects.Any(it => it.Class == 4 && it.Active == 1))
                                    {
                                        var _rm = _site.Affects.FirstOrDefault(it => it.Class == 4 && it.Active == 1);
                                        IAffected _rmSiteAff = _site;
                                        RemoveAffect(ref _rmSiteAff, _rm);
                                    }
                                }
                            }
                            // Device disarm logic runs after the sections and sites have been
                            // cleared.
                            _device.DeviceDisarmLogic();
                    }
                    // Runs inside the queued action for both branches, so listeners see the
                    // finished state.
                    App.DataService.RiseOnSitesStatusChanged();
                });
            }
        }

        /// <summary>
        /// Start-up replay of class-4 events. It runs synchronously rather than queued and skips
        /// inactive events. A section is touched only when its ArmedEventId equals this event's id.
        /// The device is touched only if it has at least one detector-1 section, all such sections
        /// are armed, and the device holds no class-4 affect yet, so the first replayed event wins.
        /// </summary>
        public void ProcessingInitAlarmAffect(EventModel aff)
        {
            if (aff.Class == 4 && aff.JData != null &&
                aff.JData.Sections.Count > 0)
            {
                if (aff.Active == 0) return;

                var _device = App.DataService.Devices.FirstOrDefault(it => it.Id == aff.DeviceId);
                var _sections = _device.Sections.Where(_sec => aff.JData.Sections.Any(it => it == _sec.Id)).ToList();

                if (aff.Active == 1)
                {
                    for (int i = 0; i < _sections.Count; i++)
                    {
                        var _section = _sections[i];
                        // Only the section that recorded this event as its arming event is
                        // changed.
                        if (_section.ArmedEventId == aff.Id)
                        {
                            IAffected _secAff = _section;
                            PlaceAffect(ref _secAff, aff);
                            SectionDisarmLogic(_sections[i]);
                        }
                    }

                    bool _disarmedSite = false;

                    // Unlike the live path, a device without detector-1 sections is never given
                    // the affect here.
                    if (_device.Sections.Where(s => s.Detector == 1).Count() > 0)
                    {
                        if (_device.Sections.Where(s => s.Detector == 1).
                            All(s => s.Affects.Any(ev => ev.Class == 4 && ev.Active == 1)))
                        {
                            // Checks for any class-4 affect, active or not.
                            if (_device.Affects.All(t => t.Class != 4))
                            {
                                IAffected _devAff = _device;
                                PlaceAffect(ref _devAff, aff);
                                foreach (var site in _device.Sites)
                                    site.SiteDisarmLogic();

                                _disarmedSite = true;
                            }
                        }
                    }

                    if (_disarmedSite)
                    {
                        var _affectedSites = App.DataService.Sites.Where(it => it.Devices.Any(d => d.Id == aff.DeviceId));

                        foreach (var _site in _affectedSites)
                        {
                            if (_site != null && _site.Devices.All(dev => dev.Affects.Any(ev => ev.Class == 4 && ev.Active == 1)))
                            {
                                IAffected _siteAff = _site;
                                PlaceAffectOnSite(ref _siteAff, aff);

                                _site.UpdateColor();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// First collects the distinct ids of devices that exist in App.DataService.Devices and own
        /// a class-4 event with sections, by cross-joining events with devices. Then it replays
        /// each device's events in ascending Id. Example: device 2 with events 7 and 3 replays 3
        /// then 7, so the device keeps event 3 because of the check in ProcessingInitAlarmAffect.
        /// </summary>
        private void FillAlarmAffects(IEnumerable<EventModel> events)
        {
            var groupedDevices = events.
                SelectMany(_ev => App.DataService.Devices, (_ev, _dev) => new { _ev, _dev }).
                Where(a => a._ev.Class == 4 && a._ev.JData?.Sections?.Count > 0 && 
                a._ev.DeviceId == a._dev.Id).GroupBy(a => a._dev.Id).Select(g => g.Key).ToList();

            foreach (uint _device in groupedDevices)
            {
                // Events are filtered again per device; events whose device is absent from Devices
                // are never replayed.
                var _devEvents = events.Where(_ev => _ev.Class == 4 && _ev.JData?.Sections?.Count > 0 && _ev.DeviceId == _device).
                    OrderBy(_ev => _ev.Id);
                foreach (var _dEv in _devEvents)
                    ProcessingInitAlarmAffect(_dEv);
            }
        }

        /// <summary>
        /// Two passes over all sections. Sections with Detector 2 to 5, or with Id 0, get a default
        /// class-99 affect. Detector-1 sections with no class-99 or class-4 affect get class 99
        /// reason 1. Each template is passed by ref to App.ClassesService.ProcessingEvent once, and
        /// the same instance is then placed on every section. An exception stops the remaining
        /// sections and is logged.
        /// </summary>
        private void FillAlwaysGuardAffects()
        {
            try
            {
                // Detector-4 sections and any section with Id 0 are included but skip
                // SectionDisarmLogic below.
                var sections = App.DataService.Devices.Select(_dev => _dev.Sections.Where(
                    i => (i.Detector >= 2 && i.Detector < 6) || i.Id == 0)).SelectMany(i => i).ToList();

                // Reason is not set here, unlike the detector-1 template below.
                EventModel _evCntrlDef = new EventModel()
                {
                    Class = 99,
                    Affect = 1,
                    Active = 1
                };
                App.ClassesService.ProcessingEvent(ref _evCntrlDef, modeSingleEvent: false);

                foreach (var section in sections)
                {
                    if (section.Detector == 2 || section.Detector == 3 || section.Detector == 5)
                    {
                        // SectionDisarmLogic may already place its own default instance.
                        // PlaceAffect at the end of this loop then removes the entry with the same
                        // class, reason, detector and zone and inserts this one.
                        SectionDisarmLogic(section);
                    }
                    IAffected _sectionAff = section;
                    var _parent = section.Parent;
                    // The parent device is refreshed before this section's default affect is
                    // placed.
                    _parent.DeviceSectionAffects();
                    _parent.DeviceDisarmLogic();
                    PlaceAffect(ref _sectionAff, _evCntrlDef);
                }

                // Holds detector-1 sections, not devices. Because FillAlarmAffects has already
                // run, sections armed by a class-4 event are excluded.
                var devices = App.DataService.Devices.Select(_dev => _dev.Sections.Where(
                    i => i.Detector == 1 && i.Affects.All(a => a.Class != 99 && a.Class != 4))).
                    SelectMany(i => i).ToList();

                EventModel _evSctAlrm = new EventModel()
                {
                    Class = 99,
                    Reason = 1,
                    Affect = 1,
                    Active = 1
                };
                App.ClassesService.ProcessingEvent(ref _evSctAlrm, modeSingleEvent: false);
                foreach (var device in devices)
                {
                    IAffected _deviceAff = device;
                    PlaceAffect(ref _deviceAff, _evSctAlrm);
                    var _parent = device.Parent;
                    // The owning device re-runs its disarm logic after each section gets the
                    // reason-1 affect.
                    _parent.DeviceDisarmLogic();
                }

            }
            catch (Exception e)
            {
                App.LogService.Print("Exception on FillAlwaysGuardAffects: " + e.Message, "AffectService", true);
            }
        }

        /// <summary>
        /// Order matters. Alarm replay first, so armed detector-1 sections are excluded from
        /// reason-1 seeding, then the fixed class-99 affects, then the events themselves. Each
        /// event is queued separately; the try only catches failures raised while queuing.
        /// </summary>
        public void ProcessingAffects(List<EventModel> events)
        {
            FillAlarmAffects(events);

            FillAlwaysGuardAffects();

            // ProcessingAffect would ignore these events anyway; this only skips queuing them.
            if (!events.Any(it => it.Affect == 1)) return;
            for (int i = 0; i < events.Count; i++)
            {
                try
                {
                    EventModel aff = events[i];
                    ProcessingAffect(aff);
                }
                catch (Exception e)
                {
                    App.LogService.Print("Exception on processing affects: " + e.Message, "AffectService", true);
                }
            }
        }

        /// <summary>
        /// Queued handler for events with Affect == 1. Places the event on every site holding the
        /// device, on the device itself, on the section with SectionId and its zone with ZoneId,
        /// and on every section listed in JData together with all of their zones. Each section then
        /// gets SectionDisarmLogic.
        /// </summary>
        public void ProcessingAffect(EventModel aff)
        {
            App.ShellService.AddAction(() => 
            {
                try
                {
                    if (aff.Affect != 1) return;

                    var sites = App.DataService.Sites.Where(it => it.Devices.
                    Any(m => m.Id == aff.DeviceId)).Select(it => it);

                    // Count is taken once; ElementAt re-runs the deferred query on each call.
                    int cnt = sites.Count();
                    for (int i = 0; i < cnt; i++)
                    {
                        IAffected _siteAff = sites.ElementAt(i);
                        PlaceAffectOnSite(ref _siteAff, aff);
                        sites.ElementAt(i).UpdateColor();
                    }

                    var _device = App.DataService.Devices.FirstOrDefault(it => it.Id == aff.DeviceId);
                    if (_device != null)
                    {
                        IAffected _deviceAff = _device;
                        PlaceAffect(ref _deviceAff, aff);
                    }

                    // An empty list when the device is missing, so sec is never null and the check
                    // on the next line always takes the Where branch.
                    var sec = _device == null ? new List<SectionModel>() : _device.Sections.Where(it => it.Id == aff.SectionId).ToList();
                    // At most one zone per matching section: the first zone whose Id equals
                    // ZoneId.
                    var zones = sec == null ? new List<ZoneModel>() : sec.Where(it => it.Zones.Any(m => m.Id == aff.ZoneId)).Select(it => it.Zones.FirstOrDefault(m => m.Id == aff.ZoneId)).ToList();

                    if (aff.JData?.Sections?.Count > 0)
                    {
                        // Sections named in JData are merged into sec, and all of their zones into
                        // zones, skipping ids already present. Example: SectionId 2 and JData [2,
                        // 3] give sections 2 and 3 and every zone of both.
                        var _scts = _device.Sections.Where(m => aff.JData.Sections.Any(it => it == m.Id));

                        if(_scts.Count() > 0)
                        {
                            foreach(var _ssec in _scts)
                            {
                                if (sec.All(it => it.Id != _ssec.Id))
                                    sec.Add(_ssec);

                                foreach (var __zone in _ssec.Zones)
                                {
                                    if (zones.All(it => it.Id != __zone.Id))
                                        zones.Add(__zone);
                                }
                            }
                            
                        }
                    }
                    // Sections are placed and re-derived before zones; zones get no disarm logic.
                    for (int i = 0; i < sec.Count; i++)
                    {
                        IAffected _iAff = sec[i];
                        PlaceAffect(ref _iAff, aff);
                        SectionDisarmLogic(sec[i]);
                    }
                    for (int i = 0; i < zones.Count; i++)
                    {
                        IAffected _secAff = zones[i];
                        PlaceAffect(ref _secAff, aff);
                    }
                }
                catch (Exception e)
                {
                    App.LogService.Print("Exception on processing affect: " + e.Message, "AffectService", true);
                }
            });
        }

        /// <summary>
        /// Copies each device affect into the site list unless one with the same Class, Detector,
        /// Reason and DeviceId is already there. Engineer roles with the technological setting get
        /// every class; others get only classes 0 to 4 and 99. Entries are appended unordered and
        /// without the mutex, and the ref parameter is never reassigned.
        /// </summary>
        public void ProcessingAffectsOnSite(ref SiteModel site)
        {
            SiteModel _site = site;

            for (int i = 0; i < _site.Devices.Count; i++)
            {
                DeviceModel _device = _site.Devices[i];
                foreach (var _aff in _device.Affects)
                {
                    if (!_site.Affects.
                                    Any(a => a.Class == _aff.Class &&
                                    a.Detector == _aff.Detector && a.Reason == _aff.Reason && a.DeviceId == _aff.DeviceId))
                    {
                        // Same role and setting filter as PlaceAffectOnSite uses.
                        if ((App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer)) &&
                            App.ConfigurationService.Sites_ShowTechnologicalAffects)
                            _site.Affects.Add(_aff);
                        else
                        {
                            if (_aff.Class == 0 ||
                                _aff.Class == 1 ||
                                _aff.Class == 2 ||
                                _aff.Class == 3 ||
                                _aff.Class == 4 || 
                                _aff.Class == 99)
                            {
                                _site.Affects.Add(_aff);
                            }
                        }
                    }

                    // Runs once per device affect, even when it was skipped, and falls back to
                    // white for an empty list.
                    string color = _site.Affects.FirstOrDefault()?.Color ?? "#ffffff";
                    _site.AffectColorMemory.SetValue(color);
                }
            }
        }
        #endregion

        #region Affects
        /// <summary>
        /// Locks, then skips an event whose nonzero Id is already present. Otherwise it replaces
        /// entries with the same Class, Reason, Detector and ZoneId. For device or site targets it
        /// may reject the event by device configuration. Finally it inserts at a ranked position
        /// and sets the colour from the first entry.
        /// </summary>
        public void PlaceAffect(ref IAffected affected, EventModel ev)
        {
            var aff = affected;
            if (!affectMutex.WaitOne(1000))
            {
                App.LogService.Print("Place affect skipped: affect lock not acquired", "AffectService", true);
                return;
            }
            try
            {
                // An Id of 0 never counts as a duplicate, so id-less templates are replaced
                // through the class, reason, detector and zone match below instead.
                if (aff.Affects.Any(it => it.Id == ev.Id && ev.Id != 0))
                {
                    affectMutex.ReleaseMutex();
                    return;
                }
                if (aff.Affects.Any(i => i.Class == ev.Class &&
                ev.Reason == i.Reason &&
                ev.Detector == i.Detector
                && i.ZoneId == ev.ZoneId))
                {
                    aff.Affects.RemoveAll(i => i.Class == ev.Class &&
ev.Reason == i.Reason &&
ev.Detector == i.Detector
&& i.ZoneId == ev.ZoneId);
                }

                if (ev.Class != 99 && ev.Class != 4 && 
                    aff is not ZoneModel && aff is not SectionModel)
                {
                    // The device is looked up by the event's DeviceId, not taken from the target.
                    var d = App.DataService.Devices.FirstOrDefault(d => d.Id == ev.DeviceId);
                    // Byte order follows the platform; on little-endian, index 1 is the
                    // second-lowest byte. Example: ConfigVersion 0x0105 gives bytes 0x05, 0x01, so
                    // the first branch is taken.
                    byte[] bytesConfigVersion = BitConverter.GetBytes(d.ConfigVersion);
                    if (bytesConfigVersion[1] == 0x01)
                    {
                        //with sections device limits
                        if ((ev.SectionId == 0 && ev.ZoneId != 100 && ev.Class > 3) || ((ev.SectionId > 0 && ev.Class > 3)))
                        {
                            affectMutex.ReleaseMutex();
                            return;
                        }
                    }
                    else
                    {
                        //without section device limits
                        if ((ev.SectionId > 0 && ev.Class > 3))
                        {
                            affectMutex.ReleaseMutex();
                            return;
                        }
                    }
                }

                if (aff.Affects.Count == 0)
                {
                    aff.Affects.Add(ev);
                    aff.AffectColorMemory.SetValue(ev.Color);
                }
                else
                {
                    int iterator = 0;

                    // On sites, a leftover entry with the same Class, Reason and Detector but
                    // another zone causes every affect of that class to be removed, whatever its
                    // reason.
                    if (aff.Affects.Any(it => it.Class == ev.Class &&
                    it.Reason == ev.Reason &&
                    it.Detector == ev.Detector) && aff is SiteModel)
                    {
                        aff.Affects.RemoveAll(it => it.Class == ev.Class);
                    }

                    // For class 99 the whole list is scanned without break, counting entries of
                    // class 1 to 4 and class-99 entries with a lower Reason. For other classes
                    // only the leading run that ranks below ev is counted. Example: classes [1, 3,
                    // 5] with ev class 4 stop at 5, index 2. Class 99 reason 1 in [2, 99 r0, 6]
                    // gives index 2.
                    foreach (var affect in aff.Affects)
                    {
                        if(ev.Class == 99)
                        {
                            if((affect.Class < 5 && affect.Class != 0) || 
                                (affect.Class == 99 && ev.Reason > affect.Reason))
                            {
                                iterator++;
                            }
                        }
                        else
                        {
                            if (ev.Class > affect.Class ||
                                (ev.Class > 4 && affect.Class == 99) ||
                                (ev.Class == affect.Class && (ev.SectionId > affect.SectionId || ev.SectionId == affect.SectionId) && ev.ZoneId > affect.ZoneId)
                                )
                            {
                                iterator++;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }

                    aff.Affects.Insert(iterator, ev);
                    // The colour follows whatever entry ended up first, not necessarily ev.
                    aff.AffectColorMemory.SetValue(aff.Affects.FirstOrDefault()?.Color);
                }
            }
            catch(Exception e) 
            {
                App.LogService.Print("Exception on place affect: " + e.Message, "AffectService", true);
            }
            // Reached on every path that does not return early, including after a logged
            // exception.
            affectMutex.ReleaseMutex();
        }

        /// <summary>
        /// Site variant of PlaceAffect. Id duplicates are skipped except for class 99 with nonzero
        /// Reason, and Id 0 counts here. Replacement matches Class, Reason, Detector, DeviceId and
        /// FullDescription. Class 6 and 10 are rejected when they carry a section or zone. Without
        /// an engineer role and the technological setting, only classes 0 to 4 and 99 are stored.
        /// </summary>
        public void PlaceAffectOnSite(ref IAffected affected, EventModel ev)
        {
            var aff = affected;
            if (!affectMutex.WaitOne(1000))
            {
                App.LogService.Print("Place affect skipped: affect lock not acquired", "AffectService", true);
                return;
            }
            try
            {
                // Reads as: any class other than 99, or class 99 with Reason 0.
                if (ev.Class != 99 || ev.Class == 99 && ev.Reason == 0)
                {
                    if (aff.Affects.Any(it => it.Id == ev.Id))
                    {
                        affectMutex.ReleaseMutex();
                        return;
                    }
                }

                // Different devices or descriptions with the same class and reason stay side by
                // side in the site list.
                if (aff.Affects.Any(i => i.Class == ev.Class &&
                ev.Reason == i.Reason &&
                ev.Detector == i.Detector
                && i.DeviceId == ev.DeviceId
                && i.FullDescription == ev.FullDescription))
                    aff.Affects.RemoveAll(i => i.Class == ev.Class &&
                    ev.Reason == i.Reason &&
                    ev.Detector == i.Detector
                    && i.DeviceId == ev.DeviceId
                    && i.FullDescription == ev.FullDescription);

                if ((ev.Class == 6 ||
                     ev.Class == 10) && 
                    aff is not ZoneModel && aff is not SectionModel)
                {
                    if (ev.SectionId != 0 || ev.ZoneId != 0)
                    {
                        affectMutex.ReleaseMutex();
                        return;
                    }
                }

                if (aff.Affects.Count == 0)
                {
                    if ((App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer)) &&
                        App.ConfigurationService.Sites_ShowTechnologicalAffects)
                        aff.Affects.Add(ev);
                    else
                    {
                        if (ev.Class == 0 ||
                            ev.Class == 1 ||
                            ev.Class == 2 ||
                            ev.Class == 3 ||
                            ev.Class == 4 || 
                            ev.Class == 99)
                        {
                            aff.Affects.Add(ev);
                        }
                    }
                    // Colour is set from ev whether or not the role filter above stored it.
                    aff.AffectColorMemory.SetValue(ev.Color);
                }
                else
                {
                    int iterator = 0;

                    if (aff.Affects.Any(it => it.Class == ev.Class &&
                    it.Reason == ev.Reason &&
                    it.Detector == ev.Detector && it.DeviceId == ev.DeviceId && it.FullDescription == ev.FullDescription) && aff is SiteModel)
                    {
                        aff.Affects.RemoveAll(it => it.Class == ev.Class &&
                        it.Reason == ev.Reason &&
                        it.Detector == ev.Detector && it.DeviceId == ev.DeviceId && it.FullDescription == ev.FullDescription);
                    }

                    foreach (var affect in aff.Affects)
                    {
                        if (ev.Class == 99)
                        {
                            // Unlike PlaceAffect, class-0 entries also rank ahead of a class-99
                            // event here.
                            if ((affect.Class < 5)
                                || (affect.Class == 99 && ev.Reason > affect.Reason))
                            {
                                iterator++;
                            }
                        }
                        else
                        {
                            if (ev.Class > affect.Class ||
                                (ev.Class > 4 && affect.Class == 99) ||
                                (ev.Class == affect.Class && (ev.SectionId > affect.SectionId || ev.SectionId == affect.SectionId) && ev.ZoneId > affect.ZoneId)
                                )
                            {
                                iterator++;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    // Same role filter as in the empty-list case; a filtered event is neither
                    // inserted nor recolours the site.
                    if ((App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer)) &&
                        App.ConfigurationService.Sites_ShowTechnologicalAffects)
                    {
                        aff.Affects.Insert(iterator, ev);
                        aff.AffectColorMemory.SetValue(aff.Affects.FirstOrDefault()?.Color);
                    }
                    else
                    {
                        if (ev.Class == 0 ||
                            ev.Class == 1 ||
                            ev.Class == 2 ||
                            ev.Class == 3 ||
                            ev.Class == 4 || 
                            ev.Class == 99)
                        {
                            aff.Affects.Insert(iterator, ev);
                            aff.AffectColorMemory.SetValue(aff.Affects.FirstOrDefault()?.Color);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                App.LogService.Print("Exception on place affect: " + e.Message, "AffectService", true);
            }
            affectMutex.ReleaseMutex();
        }

        /// <summary>
        /// Points dest at src's Affects list, so later edits through either object change the same
        /// list; no mutex is taken and neither ref parameter is reassigned.
        /// </summary>
        public static void ExchangeAffects(ref IAffected src, ref IAffected dest)
        {
            dest.Affects = src.Affects;
            dest.AffectColorMemory = src.AffectColorMemory;
        }

        /// <summary>
        /// Finds the event in the target's own list by affRem.Id. When none is found the overload
        /// below receives null and only takes and releases the lock.
        /// </summary>
        public void RemoveAffect(ref IAffected affected, AffectRmvModel affRem)
        {
            var aff = affected;
            var ev = aff.Affects.FirstOrDefault(it => it.Id == affRem.Id);
            RemoveAffect(ref aff, ev);
        }

        /// <summary>
        /// Removes every entry with that Id and sets the colour from the new first entry, or the
        /// given fallback string when the list becomes empty.
        /// </summary>
        public void RemoveAffect(ref IAffected affected, EventModel ev)
        {
            var aff = affected;
            if (!affectMutex.WaitOne(1000))
            {
                App.LogService.Print("Remove affect skipped: affect lock not acquired", "AffectService", true);
                return;
            }
            try
            {
                if (ev != null)
                {
                    aff.Affects.RemoveAll(it => it.Id == ev.Id);
                    aff.AffectColorMemory.SetValue(aff.Affects.FirstOrDefault()?.Color ?? "#FFFFFFFF");
                }
            }
            catch (Exception e)
            {
                App.LogService.Print("Exception on remove affect: " + e.Message, "AffectService", true);
            }
            affectMutex.ReleaseMutex();
        }

        /// <summary>
        /// Queued handler for removal: clears the affect from each site of model.DeviceId and from
        /// the device. It then clears the section whose Id equals model.DeviceSection, re-runs its
        /// disarm logic, and clears the first zone of that section holding an affect with Id equal
        /// to model.Id.
        /// </summary>
        public void ProcessingRemoveAffect(AffectRmvModel model)
        {
            App.ShellService.AddAction(() =>
            {
                try
                {
                    var sites = App.DataService.Sites.Where(it => it.Devices.
                        Any(m => m.Id == model.DeviceId)).Select(it => it);

                    int cnt = sites.Count();
                    for (int i = 0; i < cnt; i++)
                    {
                        IAffected _siteAff = sites.ElementAt(i);
                        this.RemoveAffect(ref _siteAff, model);
                        sites.ElementAt(i).UpdateColor();
                    }

                    var _device = App.DataService.Devices.FirstOrDefault(it => it.Id ==model.DeviceId);
                    if (_device != null)
                    {
                        IAffected _deviceAff = _device;
                        this.RemoveAffect(ref _deviceAff, model);
                    }

                    var sec = _device == null ? null : _device.Sections.FirstOrDefault(it => it.Id == model.DeviceSection);
                    if (sec != null)
                    {
                        IAffected _secAff = sec;
                        this.RemoveAffect(ref _secAff, model);
                        this.SectionDisarmLogic(sec);
                    }

                    // The zone is found by its own affect ids, so removing the entry from the
                    // section does not affect this search.
                    var zone = sec == null ? null : sec.Zones.FirstOrDefault(it => it.Affects.Any(b => (long)b.Id == model.Id));

                    if (zone != null)
                    {
                        IAffected _zAff = zone;
                        this.RemoveAffect(ref _zAff, model);
                    }
                }
                catch (Exception e)
                {
                    App.LogService.Print("Exception on processing remove affect: " + e.Message, "AffectService", true);
                }
            });
        }
        #endregion

        /// <summary>
        /// Setting off: strips class-above-4 affects from every site. Setting on and engineer role:
        /// copies device affects above class 4 onto every site. Each site is handled by its own
        /// queued action.
        /// </summary>
        private void ConfigurationService_SavedConfiguration(object sender, string e)
        {
            var sites = App.DataService.Sites;
            if (sites != null && sites.Count > 0)
            {
                if (!App.ConfigurationService.Sites_ShowTechnologicalAffects)
                {
                    foreach (var s in sites)
                    {
                        RemoveNonTechnologicalAffects(s);
                    }
                }
                else
                {
                    if ((App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer)) &&
                        App.ConfigurationService.Sites_ShowTechnologicalAffects)
                    {
                        foreach (var s in sites)
                        {
                            PlaceTechnologicalAffects(s);
                        }
                    }
                }
            }


        }
        #region Addon
        /// <summary>
        /// Removes every affect whose class is above 4 from the site, without the mutex, then
        /// recomputes the site colour.
        /// </summary>
        public void RemoveNonTechnologicalAffects(SiteModel site)
        {
            App.ShellService.AddAction(() => {
                try
                {
                    IAffected _affSt = site;
                    // The class is cast to int before comparing, so the same threshold as
                    // elsewhere applies to all non-negative classes.
                    _affSt.Affects.RemoveAll(it => (int)it.Class > 4);
                    site.UpdateColor();
                }
                catch (Exception e)
                {
                    App.LogService.Print("Exception on processing remove affect: " + e.Message, "AffectService", true);
                }
            });
        }

        /// <summary>
        /// Appends each device affect above class 4 unless the site has one with the same Class,
        /// Reason, Detector and DeviceId; entries are not ranked and no mutex is taken.
        /// </summary>
        public void PlaceTechnologicalAffects(SiteModel site)
        {
            App.ShellService.AddAction(() => {
                try
                {
                    IAffected _affSt = site;
                    var devs = site.Devices;
                    if (devs == null) return;

                    foreach (var device in devs)
                    {
                        var _tAffects = device.Affects.Where(it => (int)it.Class > 4);
                        foreach (var _aaf in _tAffects)
                        {
                            if(!_affSt.Affects.Any(it => it.Class == _aaf.Class && it.Reason == _aaf.Reason && it.Detector == _aaf.Detector && it.DeviceId == _aaf.DeviceId))
                                _affSt.Affects.Add(_aaf);

                            // Only when the site holds no affect below class 5 does the colour
                            // come from this device's first affect above class 4. Example: a site
                            // holding a class-2 affect keeps its colour.
                            if (!_affSt.Affects.Any(aff => aff.Class < 5))
                            {
                                // The deferred query is re-evaluated, and white is used only if it
                                // yields nothing.
                                string clr = _tAffects?.FirstOrDefault()?.Color ?? "#ffffff";
                                _affSt.AffectColorMemory.SetValue(clr);
                            }
                        }
                    }
                    site.UpdateColor();
                }
                catch (Exception e)
                {
                    App.LogService.Print("Exception on place affect: " + e.Message, "AffectService", true);
                }
            });
        }
        #endregion

        /// <summary>
        /// Detector 1, armed with class 4, active reason-1 and no active reason-0: the reason-1
        /// affect is removed. None of the three present: a reason-1 affect is placed. Otherwise the
        /// list is left alone, and the device disarm logic runs in every detector-1 case. Detectors
        /// 2, 3 and 5 get the default class-99 affect unless a reason-0 one exists, plus reason 3,
        /// 4 or 5 respectively.
        /// </summary>
        public void SectionDisarmLogic(SectionModel section)
        {
            if (section.Detector == 1)
            {
                if (section.Affects.Any(a => a.Class == 4) &&
    section.Affects.Any(a => a.Class == 99 && a.Reason == 1 && a.Active == 1) &&
    !section.Affects.Any(a => a.Class == 99 && a.Reason == 0 && a.Active == 1))
                {
                    // Removed directly from the list, outside the mutex and without updating the
                    // colour memory.
                    section.Affects.Remove(section.Affects.FirstOrDefault(a => a.Class == 99 && a.Reason == 1 && a.Active == 1));
                }
                else
                if (!section.Affects.Any(a => a.Class == 4) &&
                    !section.Affects.Any(a => a.Class == 99 && a.Reason == 1 && a.Active == 1) &&
                    !section.Affects.Any(a => a.Class == 99 && a.Reason == 0 && a.Active == 1))
                {
                    EventModel _evSctAlrm = new EventModel()
                    {
                        Class = 99,
                        Reason = 1,
                        Affect = 1,
                        Active = 1
                    };
                    App.ClassesService.ProcessingEvent(ref _evSctAlrm, modeSingleEvent: false);

                    IAffected _deviceAff = section;
                    PlaceAffect(ref _deviceAff, _evSctAlrm);
                }
                // Raised for all detector-1 outcomes so the UI re-reads the list even when nothing
                // changed.
                section.RaisePropertyChanged(nameof(section.Affects));
                var _prnt = section.Parent;
                _prnt.DeviceDisarmLogic();
            }
            else if (section.Detector == 2 || section.Detector == 3 || section.Detector == 5)
            {
                EventModel _evCntrlDef = new EventModel()
                {
                    Class = 99,
                    Affect = 1,
                    Active = 1
                };
                IAffected _sectionAff = section;
                var _parent = section.Parent;
                // The default template is processed before the reason-0 check, even when it ends
                // up unused.
                App.ClassesService.ProcessingEvent(ref _evCntrlDef, modeSingleEvent: false);

                if (!section.Affects.Any(a => a.Class == 99 && a.Reason == 0))
                {
                    PlaceAffect(ref _sectionAff, _evCntrlDef);
                    _parent.DeviceSectionAffects();
                }
                EventModel _evCntrlSum = new EventModel()
                {
                    Class = 99,
                    Reason = 3,
                    Affect = 1,
                    Active = 1
                };
                EventModel _evCntrlUstd = new EventModel()
                {
                    Class = 99,
                    Reason = 4,
                    Affect = 1,
                    Active = 1
                };
                EventModel _evCntrlPPU = new EventModel()
                {
                    Class = 99,
                    Reason = 5,
                    Affect = 1,
                    Active = 1
                };
                // All three templates are processed although only the one for this detector is
                // placed.
                App.ClassesService.ProcessingEvent(ref _evCntrlUstd, modeSingleEvent: false);
                App.ClassesService.ProcessingEvent(ref _evCntrlSum, modeSingleEvent: false);
                App.ClassesService.ProcessingEvent(ref _evCntrlPPU, modeSingleEvent: false);
                switch (section.Detector)
                {
                    case 3:
                        // Goes through App.AffectService rather than this instance, so it takes
                        // that instance's mutex.
                        App.AffectService.PlaceAffect(ref _sectionAff, _evCntrlUstd);
                        _parent.DeviceSectionAffects();
                        break;
                    case 2:
                        App.AffectService.PlaceAffect(ref _sectionAff, _evCntrlSum);
                        _parent.DeviceSectionAffects();
                        break;
                    case 5:
                        App.AffectService.PlaceAffect(ref _sectionAff, _evCntrlPPU);
                        _parent.DeviceSectionAffects();
                        break;
                }
            }
        }

        /// <summary>
        /// Finalizer that detaches the handler attached in the constructor.
        /// </summary>
        ~AffectService()
        {
            App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
        }
    }


}
