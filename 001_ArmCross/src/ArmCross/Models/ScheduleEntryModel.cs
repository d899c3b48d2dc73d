/*
 * Models weekly schedules for display and for exchange with a server. ScheduleEntry is one rule: a
 * start and an end in minutes since midnight, a day type, and a day value that is a WeekDays
 * bitmask when the day type is 3. Its setters keep the ScheduleTime wrappers and the SelectedDays
 * index list (0 = Monday to 6 = Sunday) in step with those raw values. Schedule is the named
 * header read from the same reply envelope. ScheduleWeekHour and ScheduleDay hold per-day minute
 * spans for a week grid, and DayWrap flags days that do not cover a full 00:00–23:59.
 */
using DynamicData;
using DynamicData.Binding;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Reflection;

namespace ArmCross.Models.ScheduleEntryModel
{
    public class ScheduleEntryModel : ModelBase
    {
        /// <summary>
        /// One busy interval within a day, in minutes from midnight.
        /// </summary>
        public class ScheduleTimeSpan
        {
            public int MinuteStart { set; get; }
            public int MinuteEnd { set; get; }
        }
        public class ScheduleDay
        {
            public int DayWeekNumber { get; set; }
            public ObservableCollection<ScheduleTimeSpan> ScheduleTimeSpan { get; set; }

            /// <summary>
            /// Returns the index of the first span that overlaps the inclusive range
            /// minuteStart–minuteEnd, or -1 if none does. Touching ends count as overlap: against a
            /// span 60–120, the range 120–180 passes both tests (60 &lt;= 180, 120 &gt;= 120) and
            /// returns 0.
            /// </summary>
            public int CheckBusy(int minuteStart, int minuteEnd)
            {
                var timeSpan = ScheduleTimeSpan.FirstOrDefault(Item => Item.MinuteStart <= minuteEnd && Item.MinuteEnd >= minuteStart);
                if (timeSpan != null)
                {
                    return ScheduleTimeSpan.IndexOf(timeSpan);
                }
                return -1;
            }
            public ScheduleDay()
            {
                ScheduleTimeSpan = new ObservableCollection<ScheduleTimeSpan>();
            }
        }
        /// <summary>
        /// One hour row of a week grid, holding a ScheduleDay for each weekday.
        /// </summary>
        public class ScheduleWeekHour : ModelBase
        {
            public Avalonia.Media.Brush Background { set; get; }
            public void ReCalculateBackground()
            {

            }
            /// <summary>
            /// Returns a new collection holding the same ScheduleDay objects, so adding to or
            /// removing from the result leaves ScheduleHour unchanged.
            /// </summary>
            public ObservableCollection<ScheduleDay> GetSchedulesDay(int dayWeekNumber)
            {
                return new ObservableCollection<ScheduleDay>(ScheduleHour.Where(Item => Item.DayWeekNumber == dayWeekNumber));
            }
            /// <summary>
            /// Appends the span to the matching day even when CheckBusy finds an overlap; a
            /// dayWeekNumber outside the seven created days finds no entry and throws
            /// NullReferenceException.
            /// </summary>
            public void AddHold(int dayWeekNumber, int minuteStart, int minuteEnd)
            {

                var daySchedule = ScheduleHour.FirstOrDefault(Item => Item.DayWeekNumber == dayWeekNumber);
                var busyIndex = daySchedule.CheckBusy(minuteStart, minuteEnd);
                daySchedule.ScheduleTimeSpan.Add(new ScheduleTimeSpan { MinuteStart = minuteStart, MinuteEnd = minuteEnd });
            }
            public ObservableCollection<ScheduleDay> ScheduleHour { set; get; }
            /// <summary>
            /// Hour of DTime as text; reading it while DTime is null throws
            /// InvalidOperationException.
            /// </summary>
            public string Time
            {
                get
                {
                    return $"{DTime.Value.Hour}";
                }
            }
            /// <summary>
            /// Creates days numbered 0 to 6, so AddHold and GetSchedulesDay find a day for any of
            /// those numbers.
            /// </summary>
            public ScheduleWeekHour()
            {
                ScheduleHour = new ObservableCollection<ScheduleDay>();
                for (int i = 0; i < 7; i++)
                {
                    ScheduleHour.Add(new ScheduleDay() { DayWeekNumber = (byte)i});
                }
            }
            private int DayNumber { get; set; }
            public DateTime? DTime { get; set; }
        }
        /// <summary>
        /// Pairs minutes since midnight with a DateTime on the same date, so a time can be set
        /// either way and shown as text.
        /// </summary>
        public class ScheduleTime
        {
            public int Time { get; private set; }
            public DateTime DateTime { get; private set; } = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day); //дадим какое-то разумное значение по умолчанию
            /// <summary>
            /// Rebuilds the time from midnight of the held date: Set(90) gives 01:30 and Time 90.
            /// Values of 1440 or more roll DateTime into the next day while Time keeps the raw
            /// count.
            /// </summary>
            public void Set(int minutes)
            {
                DateTime = new DateTime(DateTime.Year, DateTime.Month, DateTime.Day, 0, 0, 0);
                DateTime = DateTime.AddMinutes(minutes);
                Time = minutes;
            }

            /// <summary>
            /// Keeps dt as given and stores whole minutes since its midnight, dropping seconds:
            /// 13:45:30 gives Time 825.
            /// </summary>
            public void Set(DateTime dt)
            {
                DateTime = dt;
                Time = (int)(dt - new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0)).TotalMinutes;
            }

            /// <summary>
            /// Uses the first pattern the current culture returns for the short time format 't'.
            /// </summary>
            public override string ToString()
            {
                return DateTime.GetDateTimeFormats('t')[0] ?? "";
            }
        }

        /// <summary>
        /// Day span whose IsIncomplete is set when it does not start at 00:00 or does not end at
        /// 23:59. Seconds are ignored, so 08:00–23:59 is incomplete and 00:00–23:59:30 is complete.
        /// </summary>
        public class DayWrap
        {
            public bool IsIncomplete { set; get; } = false;
            public DayWrap(DateTime ts, DateTime te)
            {
                TimeStart = ts; TimeEnd = te;
                if (TimeStart.Hour != 0 || TimeStart.Minute != 0) IsIncomplete = true;
                if (TimeEnd.Hour != 23 || TimeEnd.Minute != 59) IsIncomplete = true;
            }
            public int Id { get; set; }
            public DateTime TimeStart { get; set; }
            public DateTime TimeEnd { get; set; }
        }

        /// <summary>
        /// Тип с набором опеределенных битов, могут комбинироваться с помощью побитовой операции «ИЛИ» (|)
        /// </summary>
        [FlagsAttribute]
        public enum WeekDays
        {
            /// <summary>
            /// Each Description holds a string-resource key that DayTypeName looks up for the short
            /// day label. Bits run from Monday 0x01 to Sunday 0x40, so Monday plus Wednesday is 5.
            /// </summary>
            [Description("shortMonday")]
            pn = 0x01,
            [Description("shortTuesday")]
            vt = 0x02,
            [Description("shortWednesday")]
            sr = 0x04,
            [Description("shortThursday")]
            cht = 0x08,
            [Description("shortFriday")]
            pt = 0x10,
            [Description("shortSaturday")]
            sb = 0x20,
            [Description("shortSunday")]
            vs = 0x40
        }
              
        /// <summary>
        /// Named schedule header; each setter raises a notification only when the value differs.
        /// </summary>
        public class Schedule : ModelBase
        {
            private int _id;
            [JsonProperty("schedule_id")]
            public int Id
            {
                get { return _id; }
                set => this.RaiseAndSetIfChanged<Schedule, int>(ref _id, value, nameof(Id));
            }

            private int _domainId;
            private string _name;
            [JsonProperty("name")]
            public string Name
            {
                get
                {
                    return _name;
                }
                set => this.RaiseAndSetIfChanged<Schedule, string>(ref _name, value, nameof(Name));
            }

            [JsonProperty("domain_id")]
            public int DomainId
            {
                get { return _domainId; }
                set => this.RaiseAndSetIfChanged<Schedule, int>(ref _domainId, value, nameof(DomainId));
            }

            private bool _isTemplate;
            [JsonProperty("is_template")]
            public bool IsTemplate
            {
                get { return _isTemplate; }
                set
                {
                    this.RaiseAndSetIfChanged<Schedule, bool>(ref _isTemplate, value, nameof(IsTemplate));
                }
            }
            #region Методы

            /// <summary>
            /// Returns null instead of throwing when the reply deserializes to null.
            /// </summary>
            public static Schedule ParseModel(string packet)
            {
                var responseData = JsonConvert.DeserializeObject<VallalinResponseModel<Schedule>>(packet);
                return responseData?.Data;
            }

            /// <summary>
            /// Returns null when the envelope or its Data is null.
            /// </summary>
            public static List<Schedule> ParseModels(string packet)
            {
                var responseData = JsonConvert.DeserializeObject<VallalinResponseModel<VallalinDataItems<Schedule>>>(packet);
                return responseData?.Data?.Items;
            }

            public override string ToString()
            {
                return Name;
            }
            #endregion
        }

        public class ScheduleEntry : ModelBase
        {
            /// <summary>
            /// Builds the server JSON by hand, with times written as minute counts, for example 540
            /// for 09:00. For day type 3 the day field is the WeekDays bitmask rather than Day, so
            /// Monday and Wednesday are written as "day":5; other day types write Day unchanged.
            /// </summary>
            public string ToJson()
            {
                string s;
                if (DayType == 3)
                {
                    s = $"{{\"time_start\":{TimeStartServer},\"time_end\":{TimeEndServer},\"day\":{(int)WeekDays},\"day_type\":{DayType}}}";
                }
                else
                {
                    s = $"{{\"time_start\":{TimeStartServer},\"time_end\":{TimeEndServer},\"day\":{Day},\"day_type\":{DayType}}}";
                }
                return s;
            }

            /// <summary>
            /// Labels indexed by DayType 0 to 5 for DayTypeName, read from string resources when
            /// each entry is created; index 3 goes unused there because day type 3 builds its label
            /// from WeekDays.
            /// </summary>
            private string[] _dayTypes = {
                                            App.StringResourcesService["dailyN"],                 //daily
                                            App.StringResourcesService["onWeekdays"],                //onWeekdays
                                            App.StringResourcesService["onWeekends"],                 //onWeekends
                                            App.StringResourcesService["byDaysOfWeek"],               //byDaysOfWeek
                                            App.StringResourcesService["byHolidays"],              //byHolidays
                                            App.StringResourcesService["byPreHolidays"]};             //byPreHolidays

            private string[] _weekDays = { "Понедельник", "Вторник", "Среда", "Четверг", "Пятница", "Суббота", "Воскресенье" };

            /// <summary>
            /// Set changes the existing ScheduleTime objects without passing through the TimeStart
            /// and TimeEnd setters, so those notifications are raised by hand. Assigning the server
            /// minutes then calls Set(int) again, which resets each time to whole minutes on the
            /// same date: a start of 09:15:40 ends as 09:15 with TimeStartServer 555.
            /// </summary>
            public ScheduleEntry(DateTime dtStart, DateTime dtEnd)
            {
                TimeStart.Set(dtStart);
                TimeEnd.Set(dtEnd);
                this.RaisePropertyChanged("TimeStart");
                this.RaisePropertyChanged("TimeEnd");
                TimeStartServer = TimeStart.Time;
                TimeEndServer = TimeEnd.Time;
            }

            /// <summary>
            /// Equal when Day, DayType and both minute bounds match and the SelectedDays lists hold
            /// the same values, ignoring order and repeats. Two null lists count as equal and one
            /// null list does not; Id is not compared.
            /// </summary>
            public bool Eq(ScheduleEntry otherSchedule)
            {

                if (otherSchedule.Day == Day)
                {
                    if (otherSchedule.DayType == DayType)
                    {
                        if (otherSchedule.TimeStartServer == TimeStartServer)
                        {
                            if (TimeEndServer == otherSchedule.TimeEndServer)
                            {
                                var otherDays = otherSchedule.SelectedDays;
                                var ownDays = SelectedDays;
                                if (otherDays == null && ownDays == null) return true;
                                else if (otherDays == null || ownDays == null) return false;
                                else if (otherDays.All(a => ownDays.Contains(a)) && ownDays.All(b => otherDays.Contains(b))) return true;

                            }
                        }
                    }

                }
                return false;
            }

            /// <summary>
            /// Day indices 0 (Monday) to 6 (Sunday), derived by the DayType and Day setters and
            /// compared by Eq.
            /// </summary>
            public List<int> SelectedDays { get; set; }

            private int _id;
            [JsonIgnore]
            public int Id
            {
                get
                {
                    return _id;
                }
                set
                {
                    this.RaiseAndSetIfChanged<ScheduleEntry, int>(ref _id, value, nameof(Id));
                }
            }

            private int _timeStartServer;
            /// <summary>
            /// JsonRequired makes deserialization throw JsonSerializationException when time_start
            /// is missing; the setter also moves TimeStart to that minute of the day.
            /// </summary>
            [JsonProperty("time_start")]
            [JsonRequired]
            public int TimeStartServer
            {
                get
                {
                    return _timeStartServer;
                }
                set
                {
                    this.RaiseAndSetIfChanged<ScheduleEntry, int>(ref _timeStartServer, value, nameof(TimeStartServer));
                    TimeStart.Set(value);
                }
            }

            private int _timeEndServer;
            [JsonProperty("time_end")]
            [JsonRequired]
            public int TimeEndServer
            {
                get
                {
                    return _timeEndServer;
                }
                set
                {
                    this.RaiseAndSetIfChanged<ScheduleEntry, int>(ref _timeEndServer, value, nameof(TimeEndServer));
                    TimeEnd.Set(value);
                }
            }

            private int _day;
            /// <summary>
            /// When DayType is already 3, the new value is decoded as a WeekDays bitmask: 65 (0x41)
            /// gives Monday and Sunday and SelectedDays [0, 6]. If day arrives before day_type in
            /// the JSON, this step is skipped and the DayType setter decodes Day instead, so either
            /// order ends with the same list.
            /// </summary>
            [JsonProperty("day")]
            [JsonRequired]
            public int Day
            {
                get
                {
                    return _day;
                }
                set
                {
                    this.RaiseAndSetIfChanged<ScheduleEntry, int>(ref _day, value, nameof(Day));

                    if (DayType == 3)
                    {
                        WeekDays = (WeekDays)Day;

                        SelectedDays = new List<int>();

                        if (WeekDays.HasFlag(WeekDays.pn)) SelectedDays.Add(0);
                        if (WeekDays.HasFlag(WeekDays.vt)) SelectedDays.Add(1);
                        if (WeekDays.HasFlag(WeekDays.sr)) SelectedDays.Add(2);
                        if (WeekDays.HasFlag(WeekDays.cht)) SelectedDays.Add(3);
                        if (WeekDays.HasFlag(WeekDays.pt)) SelectedDays.Add(4);
                        if (WeekDays.HasFlag(WeekDays.sb)) SelectedDays.Add(5);
                        if (WeekDays.HasFlag(WeekDays.vs)) SelectedDays.Add(6);
                    }
                }
            }

            private int _dayType;
            [JsonProperty("day_type")]
            [JsonRequired]
            public int DayType
            {
                get
                {
                    return _dayType;
                }
                set
                {
                    this.RaiseAndSetIfChanged<ScheduleEntry, int>(ref _dayType, value, nameof(DayType));
                    // Fills SelectedDays from the day type: 0 gives all seven days, 1 Monday to
                    // Friday, 2 Saturday and Sunday, and 3 the bits of Day. Types 4 and 5 keep the
                    // previous list.
                    switch (value)
                    {
                        case 0: SelectedDays = new List<int>() { 0, 1, 2, 3, 4, 5, 6 }; break; //daily
                        case 1: SelectedDays = new List<int>() { 0, 1, 2, 3, 4 }; break; //onWeekdays
                        case 2: SelectedDays = new List<int>() { 5, 6 }; break; //onWeekends
                        case 3:
                            WeekDays = (WeekDays)Day;
                            SelectedDays = new List<int>();

                            if (WeekDays.HasFlag(WeekDays.pn)) SelectedDays.Add(0);
                            if (WeekDays.HasFlag(WeekDays.vt)) SelectedDays.Add(1);
                            if (WeekDays.HasFlag(WeekDays.sr)) SelectedDays.Add(2);
                            if (WeekDays.HasFlag(WeekDays.cht)) SelectedDays.Add(3);
                            if (WeekDays.HasFlag(WeekDays.pt)) SelectedDays.Add(4);
                            if (WeekDays.HasFlag(WeekDays.sb)) SelectedDays.Add(5);
                            if (WeekDays.HasFlag(WeekDays.vs)) SelectedDays.Add(6);
                            break; //byDaysOfWeek
                    }
                }
            }

            /// <summary>
            /// Bitmask kept in step with Day only for day type 3; for that type ToJson and
            /// DayTypeName read it instead of Day.
            /// </summary>
            [JsonIgnore]
            public WeekDays WeekDays { get; set; }

            private ScheduleTime timeStart = new ScheduleTime();
            [JsonIgnore]
            public ScheduleTime TimeStart
            {
                get => timeStart; set => this.RaiseAndSetIfChanged<ScheduleEntry, ScheduleTime>(ref timeStart, value, nameof(TimeStart));
            }

            private ScheduleTime timeEnd = new ScheduleTime();
            [JsonIgnore]
            public ScheduleTime TimeEnd
            {
                get => timeEnd; set => this.RaiseAndSetIfChanged<ScheduleEntry, ScheduleTime>(ref timeEnd, value, nameof(TimeEnd));
            }

            public string TimeStartStr
            {
                get => TimeStart.ToString();
            }

            public string TimeEndStr
            {
                get => TimeEnd.ToString();
            }

            /// <summary>
            /// For day type 3, joins the localized short names of the set WeekDays flags: 5 formats
            /// as "pn, sr" and becomes the Monday and Wednesday labels joined by ", ", while no
            /// flags give an empty string. Other day types index _dayTypes, so DayType must be 0 to
            /// 5 here.
            /// </summary>
            [JsonIgnore]
            public string DayTypeName
            {
                get
                {
                    string TypeName = "";
                    switch (DayType)
                    {
                        case 3:

                            TypeName = "";
                            if (WeekDays.ToString() == "0") return "";
                            var dayNames = WeekDays.ToString().Split(new string[] { " ", "," }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string str in dayNames)
                            {

                                Type genericEnumType = typeof(WeekDays);
                                MemberInfo[] memberInfo = genericEnumType.GetMember(str);
                                // Reads the Description key from the enum member named in the
                                // ToString output and resolves it through the string resources.
                                var resourceNameWeekDayShort = App.StringResourcesService[(memberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute).Description];

                                if (TypeName == "")
                                {
                                    TypeName += resourceNameWeekDayShort;
                                }
                                else
                                {
                                    TypeName = TypeName + ", " + resourceNameWeekDayShort;
                                }
                            }

                            break; //byDaysOfWeek
                        default:
                            TypeName = _dayTypes[DayType];
                            break;
                    }
                    return TypeName;
                }
            }
            /// <summary>
            /// A null envelope or Data throws NullReferenceException, and an item missing a
            /// required field makes the whole list fail.
            /// </summary>
            public static List<ScheduleEntry> ParseModels(string packet)
            {
                var responseData = JsonConvert.DeserializeObject<VallalinResponseModel<VallalinDataItems<ScheduleEntry>>>(packet);
                return responseData.Data.Items;
            }
            #region Методы
            #endregion
        }
    }
}
