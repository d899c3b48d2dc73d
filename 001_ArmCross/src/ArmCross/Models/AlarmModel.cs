/*
 * Defines JSON-bound alarm records and their state history for display. NewAlarmModel objects come
 * from response packets through ParseModel or ParseModels, and Update keeps them current by
 * copying fields and raising ReactiveUI change notifications for dependent display properties. The
 * site, device, section, zone and control-number properties are recomputed on every read. They
 * look up DeviceId, plus the section and zone ids parsed from the Extra JSON string, in
 * App.DataService, so they reflect whatever that service holds at read time. Operator names are
 * resolved through the cache service and kept in a private user field until the id changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ArmCross.Utils;
using ArmCross.Utils.TimeUtils;
using Newtonsoft.Json;
using ReactiveUI;

namespace ArmCross.Models
{
    /// <summary>
    /// One entry in an alarm's state history. NewAlarmModel.States orders these entries by Id.
    /// </summary>
    public class AlarmState:ReactiveObject
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("state")]
        public ReviewProcessingState State { get; set; }
        [JsonIgnore]
        public string StateStr => (int)State < 0 ? string.Empty : App.StringResourcesService[State.GetDescription()];

        [JsonProperty("managed_user")]
        public int ManagedUser { get; set; }

        [JsonProperty("time")]
        public uint TimeUnix { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("extra")]
        public string Extra { get; set; }

        [JsonProperty("to_pass")]
        public int ToPass { get; set; }

        [JsonProperty("reason", NullValueHandling=NullValueHandling.Ignore)]
        public AlarmCloseReason Reason { get; set; }

        [JsonIgnore]
        public string ReasonStr => App.StringResourcesService[Reason.GetDescription()];

        /// <summary>
        /// Converted from TimeUnix on every read, so it always follows the current raw value.
        /// </summary>
        [JsonIgnore]
        public DateTime Time => TimeUtils.UnixTimestampToDateTime(TimeUnix);

       
        [JsonIgnore]
        public string ManagedUserName
        {
            get
            {
                // The cache is queried only when the cached user's id differs from ManagedUser,
                // which includes the case where no user is cached yet. A negative ManagedUser
                // never triggers a lookup.
                if (_user?.Id != ManagedUser && ManagedUser >= 0) _user = App.CacheService.CacheController.GetUser((uint)ManagedUser);
                // With no cached user, the raw id is shown as text, so a ManagedUser of -1
                // displays as "-1".
                return _user != null ? _user.Name : ManagedUser.ToString();
            }
        }

        private UserModel _user;
        public string Device { get; set; }
    }

    /// <summary>
    /// Shape of the JSON held in an alarm's Extra string. NewAlarmModel.AlarmExtra parses it to
    /// locate the section and zone.
    /// </summary>
    public sealed class AlarmExtra
    {
        [JsonProperty("section")]
        public int Section { set; get; }
        [JsonProperty("zone")]
        public int Zone { set; get; }

    }

    public class NewAlarmModel:ReactiveObject,IWithId, IUpdateable
    {
        [JsonProperty("alarm_id")]
        public int AlarmId { get; set; }
        [JsonProperty("device_id")]
        public int DeviceId { get; set; }
        [JsonProperty("state")]
        public ReviewProcessingState State
        {
            get => _state;
            set
            {
                this.RaiseAndSetIfChanged(ref _state, value);
                // RaiseAndSetIfChanged notifies only when the value changes, but StateStr is
                // notified on every assignment.
                this.RaisePropertyChanged(nameof(StateStr));
            }
        }
        [JsonProperty("type")]
        public AlarmType Type
        {
            get => _type;
            set
            {
                this.RaiseAndSetIfChanged(ref _type, value);
                this.RaisePropertyChanged(nameof(TypeStr));
            }
        }

        [JsonProperty("event", NullValueHandling = NullValueHandling.Ignore)]
        public EventModel EventStarter
        {
            get => _eventStarter;
            set
            {
                this.RaiseAndSetIfChanged(ref _eventStarter, value);
                // The stored event is passed by reference, so ProcessingEvent may modify or
                // replace _eventStarter after the EventStarter notification has already been
                // raised. Color is notified afterwards because it is read from EventStarter.
                App.ClassesService.ProcessingEvent(ref _eventStarter, true);
                App.ClassesService.ClearUsersForDecode();
                this.RaisePropertyChanged(nameof(Color));
            }
        }

        [JsonIgnore]
        public string TypeStr => App.StringResourcesService[Type.GetDescription()];
        [JsonIgnore]
        public string StateStr => App.StringResourcesService[State.GetDescription()];
        [JsonProperty("managed_user")]
        public int ManagedUser
        {
            get => _managedUser;
            set
            {
                this.RaiseAndSetIfChanged(ref _managedUser, value);
                this.RaisePropertyChanged(nameof(OperatorName));
            }
        }

        public string OperatorName
        { 
            get
            {
                // Uses the same lazy lookup as AlarmState.ManagedUserName, but returns null
                // instead of the id text when no user is found.
                if (_user?.Id != ManagedUser && ManagedUser >= 0) _user = App.CacheService.CacheController.GetUser((uint)ManagedUser);

                return _user?.Name;
            }
        }

        /// <summary>
        /// Rebuilt on each read from every site that contains a device with DeviceId. A device
        /// present on two sites yields two entries.
        /// </summary>
        public List<SiteModel> Sites => App.DataService.Sites.Where(t => t.Devices.Any(t2 => t2.Id == DeviceId)).ToList();

        public string SitesStr
        {
            get
            {
                var result = "";
                // Sites is re-queried on every loop test and index access. Names are joined with
                // ", ", so sites A and B give "A, B" and no sites give "".
                for (var index = 0; index < Sites.Count; index++)
                {
                    var site = Sites[index];
                    if ( index == 0) result += site.Name;
                    else result += ", " + site.Name;
                }

                return result;
            }
        }


        public string SectionName
        {
            get
            {
                string result = "";
                // AlarmExtra reparses Extra on each access. Any missing link (no extra, no device,
                // no matching section) leaves the result empty.
                if (AlarmExtra != null)
                {
                    var device = App.DataService.Devices.FirstOrDefault(d => d.Id == DeviceId);
                    if (device != null)
                    {
                        var section = device.Sections != null 
                            ? device.Sections.FirstOrDefault(s => s.Id == AlarmExtra.Section)
                            : null; 
                        if (section != null)
                        {
                            result = section.Name;
                            // Section id 0 is shown with the "entireDevice" resource text. This
                            // applies only when the device actually has a section with id 0.
                            if (AlarmExtra.Section == 0) result = App.StringResourcesService["entireDevice"];
                        }
                            
                    }
                }

                return result;
            }
        }

        public string ZoneName
        {
            get
            {
                var result = "";
                // Follows device, then section, then zone by the ids in AlarmExtra. A missing link
                // at any step returns "".
                if (AlarmExtra != null)
                {
                   var device = App.DataService.Devices.FirstOrDefault(d => d.Id == DeviceId);
                   
                   if (device != null)
                   {
                       var section = device.Sections != null 
                           ? device.Sections.FirstOrDefault(s => s.Id == AlarmExtra.Section) 
                           : null;
                       
                       if (section != null)
                       {
                           var zone = section.Zones != null 
                               ? section.Zones.FirstOrDefault(z => z.Id == AlarmExtra.Zone) 
                               : null;
                           
                           if (zone != null) result = zone.Name;
                       }
                   }
                }

                return result;
            }
        }

        public ZoneModel Zone
        {
            get
            {
                if (AlarmExtra != null)
                {
                    // Only the first site containing the device is used, so a device on several
                    // sites resolves against that first site. Returns null if any link is missing.
                    var site =  App.DataService.Sites.FirstOrDefault(s => s.Id == Sites?.FirstOrDefault()?.Id);
                    var device = site?.Devices.FirstOrDefault(d => d.Id == DeviceId);
                    if (device != null)
                    {
                        var section = device.Sections?.FirstOrDefault(s => s.Id == AlarmExtra.Section);
                        if (section != null)
                        {
                            var zone = section.Zones?.FirstOrDefault(z => z.Id == AlarmExtra.Zone);
                            if (zone != null) return zone;
                        }
                    }
                }

                return null;
            }
        }

        public DeviceModel Device
        {
            get
            {
                 // Uses the same first-site lookup as Zone and returns null when no site holds the
                 // device.
                 var site =  App.DataService.Sites.FirstOrDefault(s => s.Id == Sites?.FirstOrDefault()?.Id);
                 var device = site?.Devices.FirstOrDefault(d => d.Id == DeviceId);
                 if (device != null)
                 {
                     return device;
                 }

                return null;
            }
        }

        public string ControlNumber
        {
            get
            {
                string result = "";
                if (AlarmExtra != null)
                {
                    // Unlike Zone, this walks every site holding the device and appends one number
                    // per site. It uses the zone's IndividualNumber when the zone is found,
                    // otherwise the section's. Values are comma-separated without spaces, e.g.
                    // "12,12" for the same zone on two sites. Sites without the section add
                    // nothing.
                    var sites = App.DataService.Sites.Where(it => it.Devices.Any(d => d.Id == DeviceId));
                    foreach (var site in sites)
                    {
                        var device = site.Devices.FirstOrDefault(d => d.Id == DeviceId);
                        if (device != null)
                        {
                            var section = device.Sections != null 
                                ? device.Sections.FirstOrDefault(s => s.Id == AlarmExtra.Section) 
                                : null; 
                            if (section != null)
                            {
                                var zone = section.Zones != null 
                                    ? section.Zones.FirstOrDefault(z => z.Id == AlarmExtra.Zone) 
                                    : null; 
                                if (zone != null)
                                {
                                    if (result == "") result += zone.IndividualNumber;
                                    else result += "," + zone.IndividualNumber;
                                }
                                else
                                {
                                    if (result == "") result += section.IndividualNumber;
                                    else result += "," + section.IndividualNumber;
                                }
                            }
                            
                        }
                    }
                }

                return result;
            }
        }

        [JsonProperty("close_time", NullValueHandling = NullValueHandling.Ignore)]
        public uint CloseTimeUnix
        {
            get => _closeTimeUnix;
            set
            {
                this.RaiseAndSetIfChanged(ref _closeTimeUnix, value);
                this.RaisePropertyChanged(nameof(CloseTime));
            }
        }

        [JsonProperty("create_time")]
        public uint CreateTimeUnix
        {
            get => _createTimeUnix;
            set
            {
                this.RaiseAndSetIfChanged(ref _createTimeUnix, value);
                this.RaisePropertyChanged(nameof(CreateTime));
            }
        }
        [JsonProperty("states", NullValueHandling = NullValueHandling.Ignore)]
        public ObservableCollection<AlarmState> StatesParsed
        {
            get => _statesParsed;
            set => this.RaiseAndSetIfChanged(ref _statesParsed, value);
        }
        /// <summary>
        /// Each read builds a fresh collection ordered by Id, so adding to it does not change
        /// StatesParsed.
        /// </summary>
        public ObservableCollection<AlarmState> States => new ObservableCollection<AlarmState>(StatesParsed.OrderBy(s => s.Id));
        [JsonProperty("extra")]
        public string Extra { get; set; }
        public DateTime CreateTime => TimeUtils.UnixTimestampToDateTime(CreateTimeUnix);
        public DateTime CloseTime => TimeUtils.UnixTimestampToDateTime(CloseTimeUnix);
        public string DeviceName
        {
            get
            {
                var device = App.DataService.Devices.FirstOrDefault(it => it.Id == DeviceId);
                // Falls back to text such as "DevId: 5" when DataService has no device with that
                // id.
                return device?.Name ?? $"DevId: {DeviceId}";
            }
        }

        public string Color
        {
            get
            {
                // Empty when there is no event or the event has no color.
                return EventStarter?.Color ?? "";
            }
        }
        
        public AlarmExtra AlarmExtra
        {
            get
            {
                // Null or empty Extra and JSON that fails to deserialize both yield null, so
                // callers cannot tell malformed extra data from absent data.
                if (!string.IsNullOrEmpty(Extra))
                {
                    try
                    {
                        return JsonConvert.DeserializeObject<AlarmExtra>(Extra);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                    
                }

                return null;


            }
        }

        private EventModel _eventStarter = null;
        [JsonIgnore]
        private ReviewProcessingState _state;
        [JsonIgnore]
        private AlarmType _type;
        private int _managedUser;
        private UserModel _user;
        private uint _closeTimeUnix;
        public uint _createTimeUnix;
        /// <summary>
        /// Starts as an empty collection so States works before any history arrives. A null
        /// "states" value in JSON is ignored and keeps this default.
        /// </summary>
        private ObservableCollection<AlarmState> _statesParsed= new ObservableCollection<AlarmState>();


        /// <summary>
        /// Lets outside code raise a change for any property by name, such as the computed ones
        /// that have no setter to notify.
        /// </summary>
        public void UpdateProperty(string nameProperty)
        {
            this.RaisePropertyChanged(nameProperty);
        }

        /// <summary>
        /// ManagedUser, CloseTimeUnix and State are always copied. EventStarter is copied only when
        /// non-null, and StatesParsed only when non-empty, so a partial update keeps the existing
        /// event and history. Type, DeviceId, Extra and CreateTimeUnix are never copied.
        /// </summary>
        public void Update(NewAlarmModel newAlarm)
        {
           
            ManagedUser = newAlarm.ManagedUser;
            CloseTimeUnix = newAlarm.CloseTimeUnix;

            if (newAlarm.EventStarter != null)
            {
                EventStarter = newAlarm.EventStarter;
            }

            State = newAlarm.State;
            if (newAlarm.StatesParsed!=null && newAlarm.StatesParsed.Count>0) StatesParsed = newAlarm.StatesParsed; 
           
        }

        /// <summary>
        /// A response without data or items yields null. JSON that cannot be parsed still throws
        /// from the deserializer.
        /// </summary>
        public static List<NewAlarmModel> ParseModels(string packet)
        {
            var response = JsonConvert.DeserializeObject<VallalinResponseModel<VallalinDataItems<NewAlarmModel>>>(packet);
            return response?.Data?.Items;
        }

        public static NewAlarmModel ParseModel(string packet)
        {
            var response = JsonConvert.DeserializeObject<VallalinResponseModel<NewAlarmModel>>(packet);
            return response?.Data;
        }

        public uint GetId()
        {
            // A negative AlarmId wraps on the cast, e.g. -1 becomes 4294967295.
            return (uint) AlarmId;
        }

        /// <summary>
        /// An argument that is not a NewAlarmModel is silently ignored.
        /// </summary>
        public void Update(IUpdateable updateable)
        {
            var alm = updateable as NewAlarmModel;
            if (alm != null)
            {
                Update(alm);
            }
        }

        private string muteTimeRestStr;
        public string MuteTimeRestStr
        {
            get => muteTimeRestStr;
            set =>this.RaiseAndSetIfChanged(ref muteTimeRestStr , value);    
        }
        private int muteTimeRest;
        public int MuteTimeRest
        {
            get => muteTimeRest;
            set
            {
                // The text is updated before the number: 0 gives an empty string, and 30 gives
                // "30".
                if (value == 0) MuteTimeRestStr = "";
                else
                {
                    MuteTimeRestStr = value.ToString();
                }
                this.RaiseAndSetIfChanged(ref muteTimeRest, value);
            }
        }

        /// <summary>
        /// Only sets the remaining mute value; nothing in this class counts it down.
        /// </summary>
        public void TempMute(int duration)
        {
            MuteTimeRest = duration;
        }
    }
}
