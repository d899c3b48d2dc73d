/*
 * Loads a per-language JSON description of event classes, detectors and constant dictionaries, and
 * uses it to fill the display fields of event models: detector name, class name, icon, color and
 * description. A description is a template whose tags in braces are replaced with values taken
 * from the event's JData, the constant dictionaries, cached users, device sections or the
 * reference service. Command and user ids that the reference service cannot resolve yet are
 * collected into reference tasks and handed to it. A single worker thread runs queued actions one
 * at a time under a mutex. A change of language in saved configuration reloads the file and raises
 * ClassResourcesReloaded, and batch entry points process, then decode, then clear the per-batch
 * user cache.
 */
using ArmCross.Models;
using ArmCross.Services.ClassesService.Models;
using ArmCross.Services.ReferenceService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace ArmCross.Services.ClassesService
{
    public class ClassesService : IService
    {
        #region Fields
        /// <summary>
        /// Stays false during the first LoadResource, so the reload event is not raised for the
        /// initial load; Stop clears it again.
        /// </summary>
        public bool HasReady { get; set; } = false;
        //Для последовательного выполнения операций
        private Thread? eventsProcessorThread;
        /// <summary>
        /// Loop flag of the worker; set true just before the thread starts and false by Stop, after
        /// which the worker exits within one iteration.
        /// </summary>
        private bool work;
        /// <summary>
        /// FIFO queue of pending actions guarded by mutex; LoadResource replaces it with an empty
        /// list, so actions queued before a reload are dropped.
        /// </summary>
        private List<Action> actions = new();
        /// <summary>
        /// Held while an action runs, so AddAction blocks until the running action returns.
        /// </summary>
        private Mutex mutex = new();

        /// <summary>
        /// Filled on each successful load: status keys to text for the status tag, command entries
        /// matched by Name for the command tag, charge keys for tags marked #charge.
        /// </summary>
        private List<ConstKeyValue>? statusConsts;
        private List<ConstKeyValue>? commandConsts;
        private List<ConstKeyValue>? chargeConsts;
        /// <summary>
        /// Language code of the loaded file, compared with the configured one when configuration is
        /// saved.
        /// </summary>
        private string? lang;

        /// <summary>
        /// Assigned in LoadResource, which the constructor reaches through Start; guards
        /// usersForDecode.
        /// </summary>
        private Mutex userListMutex = null!;
        /// <summary>
        /// Per-batch cache of users fetched from the cache service; created lazily by FindUser and
        /// reset to null by ClearUsersForDecode.
        /// </summary>
        public List<UserModel>? usersForDecode;
        #endregion

        #region Properties
        /// <summary>
        /// Null when no file was found on the first load; the members that read it without a check
        /// then throw.
        /// </summary>
        public ClassesModel? Classes { get; private set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Loading and the worker thread start as soon as the service is constructed.
        /// </summary>
        public ClassesService()
        {
            Start();
        }

        /// <summary>
        /// Detaches both handlers attached in Start.
        /// </summary>
        ~ClassesService()
        {
            ClassResourcesReloaded -= App.DataService.ClassesService_ClassResourcesReloaded;
            App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
        }
        #endregion

        #region Events
        /// <summary>
        /// Raised after a successful reload triggered by a language change, never for the first
        /// load.
        /// </summary>
        public event EventHandler? ClassResourcesReloaded;
        #endregion

        #region Public members
        /// <summary>
        /// Order matters: HasReady is set only after the first LoadResource, and the data service
        /// handler is attached after that, so the data service hears only later reloads.
        /// </summary>
        public void Start()
        {
            App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;
            lang = App.ConfigurationService.Shell_LanguageCode;

            LoadResource();

            //Для последовательного выполнения операций
            HasReady = true;
            //Важный порядок
            this.ClassResourcesReloaded += App.DataService.ClassesService_ClassResourcesReloaded;
        }

        /// <summary>
        /// Reloads only when the language code actually changed; saving other settings leaves the
        /// resources as they are. Example: lang "ru" and new code "en" loads
        /// Assets/Classes/en.json.
        /// </summary>
        private void ConfigurationService_SavedConfiguration(object? sender, string? e)
        {
            if (App.ConfigurationService.Shell_LanguageCode != lang)
            {
                lang = App.ConfigurationService.Shell_LanguageCode;
                LoadResource();
            }
        }

        /// <summary>
        /// The path is relative to the working directory. A missing file only logs and keeps the
        /// previous Classes; in both cases the action queue and user mutex are renewed and a new
        /// worker thread is started.
        /// </summary>
        private void LoadResource()
        {
            var path = $"Assets/Classes/{lang}.json";
            if (File.Exists(path))
            {
                string classesJsonString = File.ReadAllText(path);
                Classes = JsonConvert.DeserializeObject<ClassesModel>(classesJsonString);
                // Throwing here also skips the worker setup below.
                if (Classes == null)
                    throw new Exception("Classes not initialised");

                statusConsts = Classes.Const.GetConsts("status");
                commandConsts = Classes.Const.GetConsts("DeviceCommands");
                chargeConsts = Classes.Const.GetConsts("charge");

                //Для последовательного выполнения операций
                if (HasReady)
                    ClassResourcesReloaded?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                App.LogService.Print($"No classes file found");
            }
            //Для последовательного выполнения операций
            actions = new List<Action>();
            // A new mutex replaces the guard of usersForDecode on every load.
            userListMutex = new Mutex();
            //Параметров потока для запуска
            eventsProcessorThread = new(EventProcessorWorker)
            {
                Priority = ThreadPriority.AboveNormal,
                Name = "ClassesService Worker",
                IsBackground = false,
            };
            // Set before Start so the new thread enters its loop.
            work = true;
            eventsProcessorThread.Start();
        }

        //Для последовательного выполнения операций
        public void AddAction(Action action)
        {
            // Enqueues under the mutex; the worker runs actions in the order they were added.
            mutex.WaitOne();

            actions.Add(action);

            mutex.ReleaseMutex();
        }
        /// <summary>
        /// Does not join the thread or clear the queue; pending actions stay unexecuted.
        /// </summary>
        public void Stop()
        {
            HasReady = false;
            work = false;
        }
        #endregion

        #region Private method
        //Для последовательного выполнения операций
        private void EventProcessorWorker()
        {
            // Polls the queue; the count is read without the mutex, which is taken only just
            // before the head is removed.
            while (work)
            {
                if (actions.Count > 0)
                {
                    try
                    {
                        // The mutex is acquired inside try, so the finally block releases it after
                        // both a normal and a failed action.
                        mutex.WaitOne();

                        var action = actions[0];
                        // The head is removed before running it, so an action that throws is
                        // logged and not retried.
                        actions.Remove(action);
                        action();
                    }
                    catch (Exception e)
                    {
                        App.LogService.Print($"Exception on EventProcessorWorker: {e.Message}", "EventProcessor");
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
                else
                {
                    // Idle polling: a newly added action waits up to 300 ms before it runs.
                    Thread.Sleep(300);
                }
            }
        }
        #endregion

        #region Private method
        /// <summary>
        /// Precedence of sources: class defaults, then the class active entry at index Active, then
        /// the reason, then either the detector's active entry under that reason, the reason's own
        /// active entry, or the reason name. Icon is overwritten only when Affect is General or the
        /// event has no icon yet. Example: class with Actives [a0, a1], Active 1 and no reason
        /// gives a0's icon, a1's message and a1's color or a0's.
        /// </summary>
        public void ProcessingEvent(ref EventModel @event, bool modeSingleEvent = false )
        {
            var classNumber = @event.Class;
            var reasonNumber = @event.Reason;
            var detectorNumber = @event.Detector;

            // Classes is read without a null check; an unknown detector still gets the unknownM
            // text.
            var det = Classes.Detectors.FirstOrDefault(it => it.Id == detectorNumber);
            @event.DetectorName = det?.Name ?? App.StringResourcesService["unknownM"];

            var ci = Classes.Classes.FirstOrDefault(it => it.Id == classNumber);
            // For an unknown class only DetectorName has been set; description, icon and color are
            // left as they were.
            if (ci is not { })
                return;

            //Значения по умолчанию из общего описания класса
            var name = ci.Name;
            var desc = ci.Description;
            var expr = ci.Expression;
            string? icon = null;
            string? color = null;

            //По активности ОПС
            if (ci.Actives is not null && ci.Actives.Count > @event.Active)
            {
                // An empty message falls back to the class name.
                var msg = ci.Actives[@event.Active].Message;
                if (!string.IsNullOrEmpty(msg))
                    desc = msg;
                else desc = name;

                // The icon always comes from the first active entry, whatever Active is; its color
                // is a fallback for the entry at Active.
                if (ci.Actives[0].Icon.Name is not null)
                {
                    icon = ci.Actives[0].Icon.Name;
                    color = ci.Actives[0].Color ?? color;
                }
                // The entry at index Active overrides the color when it has one.
                if (ci.Actives.Count > @event.Active)
                    color = ci.Actives[@event.Active].Color ?? color;
            }
            else
            {
                // Without a matching active entry the class name is the description.
                desc = name;
            }

            //По причине активности ОПС
            var reason = ci.Reasons?.FirstOrDefault(it => it.Id == reasonNumber);
            // A reason description, when present, replaces the active message.
            if (reason is { })
            {
                if (!string.IsNullOrWhiteSpace(reason.Description))
                    desc = reason.Description;

                //По детекторам
                if (reason.Detectors is not null
                    && reason.Detectors.Any(it => it.Id == detectorNumber))
                {
                    // When the detector is listed under the reason, only its active entries are
                    // used; if they do not cover Active, the reason's own active entries are not
                    // consulted.
                    var det_ = reason.Detectors.First(it => it.Id == detectorNumber);
                    if (det_.Actives is not null && det_.Actives.Count > @event.Active)
                    {
                        var act = det_.Actives[@event.Active];
                        // Null fields keep the value chosen earlier.
                        icon = act.Icon?.Name ?? icon;
                        desc = act.Message ?? desc;
                        color = act.Color ?? color;
                    }
                }
                else if (reason.Actives?.Count > @event.Active)
                {
                    var act = reason.Actives[@event.Active];
                    icon = act.Icon?.Name ?? icon;
                    desc = act.Message ?? desc;
                    color = act.Color ?? color;
                }
                else if (!string.IsNullOrWhiteSpace(reason.Name))
                {
                    desc = reason.Name;
                }
            }

            //Применение общих параметров (если предоставлены)
            if (@event.Affect == (int)MessageType.General || @event.Icon is null)
                @event.Icon = icon;
            @event.Description = desc;
            @event.ClassName = ci.Name;
            // Missing color defaults to opaque white in ARGB hex form.
            @event.Color = color??"#FFFFFFFF";

            //Применение дополнительных параметров

            if (@event.Description == null)
                @event.Description = "";

            // Single-event mode decodes at once and queues reference tasks for this event alone;
            // batch callers leave it false and decode the whole list afterwards.
            if (modeSingleEvent)
                DecodeEventDescription(ref @event);
        }

        //---------------------------------------------------------
        //Общие функции
        public void ProcessingReferenceEvents(ICollection<int> _identificators)
        {
            // Rebuilds descriptions from the class data and decodes them again with modeReference
            // true, so these decodes queue no further reference tasks; the user cache is cleared
            // afterwards.
            var events = App.DataService.Events.Where(ev => _identificators.Any(i => i == ev.Id)).ToList();
            foreach (EventModel ev in events)
            {
                var tmpEv = ev;
                ProcessingEvent(ref tmpEv);
            }

            DecodeEventsDescriptions(ref events, true);

            ClearUsersForDecode();
        }

        /// <summary>
        /// Sets SectionName to the comma-joined names of the event device's sections whose ids
        /// appear in JData.Sections, in device order; ids without a section are skipped. An unknown
        /// device makes string.Join throw and the exception is swallowed, leaving SectionName
        /// unchanged.
        /// </summary>
        private void AddSectionsFromJdata(ref EventModel @event)
        {
            if (@event?.JData?.Sections != null && @event.JData.Sections.Count > 0)
            {
                var ev = @event;
                try
                {
                    @event.SectionName = string.Join(", ",
                    App.DataService.Devices?.FirstOrDefault(t => t.Id == ev.DeviceId)?.Sections?.Where(t2 => ev.JData.Sections.Any(t3 => t3 == t2.Id)).Select(t4 => t4.Name));
                }
                catch { }
            }
        }

        /// <summary>
        /// Looks in the per-batch cache first, then asks the cache service for non-negative ids and
        /// caches any user found; returns true only with a non-null user. Each path releases the
        /// mutex before returning.
        /// </summary>
        private bool FindUser(int id, out UserModel? user)
        {
            userListMutex.WaitOne();

            user = null;
            if (usersForDecode == null)
                usersForDecode = new List<UserModel>();
            else
                user = usersForDecode.FirstOrDefault(u => u.Id == id);

            if (user == null)
            {
                // Negative ids are not looked up; others are cast to uint.
                user = id >= 0 ? App.CacheService.CacheController.GetUser((uint)id) : null;

                if (user != null)
                {
                    usersForDecode.Add(user);
                    userListMutex.ReleaseMutex();
                    return true;
                }
                else
                {
                    userListMutex.ReleaseMutex();
                    return false;
                }
            }
            else
            {
                userListMutex.ReleaseMutex();
                return true;
            }
        }
        /// <summary>
        /// Matches a tag in braces together with its surroundings: optional spaces, dashes or
        /// commas (pre_out), optional '[', prefix text of word characters, spaces, colons,
        /// parentheses, № or quotes (pre_in), the tag name, text up to ']' (post_in), then an
        /// optional &lt;word&gt; part (post_out). The whole match is replaced, so each branch must
        /// put pre_in back. Example: "Status {status}" matches entirely with pre_in "Status " and
        /// name "status".
        /// </summary>
        Regex eventDescriptionRegex = new(@"(?<pre_out>[\s\-\,]{0,})(\[{0,})(?<pre_in>[\w\s\:\(№""]{0,})\{(?<name>[^]}]{0,})\}(?<post_in>[^]]{0,})([\]]{0,})(\<{0,1})(?<post_out>[\w\s]{0,})(\>{0,1})", RegexOptions.Compiled);

        /// <summary>
        /// Called after each batch so users are fetched again for the next one.
        /// </summary>
        public void ClearUsersForDecode()
        {
            userListMutex.WaitOne();
            usersForDecode = null;
            userListMutex.ReleaseMutex();
        }

        /// <summary>
        /// Repeats passes over the description while it still contains '[' or '{', replacing every
        /// match with text built from the tag; command and operator ids that cannot be resolved are
        /// added to the passed tasks together with the event id. Any exception ends decoding
        /// silently, leaving a partly replaced description.
        /// </summary>
        private void DecodeEventHandler(ref EventModel _ev, ref ReferenceTask _commandTask, ref ReferenceTask _operatorTask)
        {
            EventModel ev = _ev;
            string des = "";
            try
            {
                // A null description skips the loop; otherwise it continues while any character is
                // '[' or '{'.
                while (!ev.Description?.All(it => it is not ('[' or '{')) ?? false)
                {
                    var matches = eventDescriptionRegex.Matches(ev.Description);
                    // Braces that the regex does not match end the loop instead of repeating it.
                    if (matches.Count == 0)
                    {
                        break;
                    }
                    for (int j = 0; j < matches.Count; j++)
                    {
                        Match item = matches[j];
                        var msg = ev.Description;

                        //Получение структуры описания тегов
                        //{["название"#"типCommon"(для common)/"модификатор"(для specific)]}
                        //  ┌------"объединение с типом"
                        // {["".## a:<<b>> -1,23 ,{{}}]}
                        //  └-----pre---┘└-postin-┘
                        var tag = item.Groups["name"].Value;
                        var pre_out = item.Groups["pre_out"].Value;
                        var pre_in = item.Groups["pre_in"].Value;
                        var post_in = item.Groups["post_in"].Value;
                        var post_out = item.Groups["post_out"].Value;
                        var common = "";

                        // A tag "name#modifier" is split; text after the first '#' becomes the
                        // modifier, later parts are ignored.
                        if (!(tag.IndexOf('#') < 0))
                        {
                            var parts = tag.Split('#');
                            tag = parts[0];
                            common = parts[1];
                        }
                        // Key is JData.Status, or 0 without JData; an unknown key removes the tag
                        // and its surroundings.
                        if (tag == "status")
                        {
                            var st = statusConsts?.FirstOrDefault(s => s.Key == (ev.JData?.Status ?? 0));
                            if (st?.Value is { })
                                des = $"{pre_out} {pre_in} {st.Value}{post_in}";
                            else des = "";
                        }
                        else if (!(tag.IndexOf("command") < 0))
                        {
                            //Получение человекопонятного значения команды

                            int comid = (int)ev.JData!.CommandId;
                            // JData is dereferenced with no null check; a missing JData throws and
                            // ends decoding.
                            string? val = App.ReferenceService.GetReferenceValue(comid, ReferenceType.Command);
                            if (val == null)
                            {
                                //Пропуск: Команда данных нет, создаю запрос
                                _commandTask.AddIdentificator((int)ev.JData.CommandId);
                                _commandTask.AddBackIdentificator((int)ev.Id);
                            }
                            else
                            {
                                JObject? jobj = null;
                                try
                                {
                                    // A value that is not JSON leaves jobj null and the unknownN
                                    // text is shown.
                                    jobj = JsonConvert.DeserializeObject<JObject>(val);
                                }
                                catch
                                {
                                    //Команда не содержит объект
                                }

                                JProperty? prop = jobj?.First as JProperty;
                                if (prop?.Name is not null || prop == null)
                                {
                                    //Есть подходящий объект данных
                                    string meaning = "";
                                    // The first property name is the command; it is translated
                                    // through the DeviceCommands constants by Name, otherwise
                                    // shown as is. Example: value {"Reset":1} shows the constant's
                                    // text for Reset, or "Reset".
                                    if (prop != null)
                                        meaning = commandConsts.Any(c => c.Name == prop.Name)
                                            ? commandConsts.FirstOrDefault(c => c.Name == prop.Name).Value
                                            : prop.Name;
                                    else
                                        meaning = App.StringResourcesService["unknownN"];

                                    des = $"{pre_out}{pre_in}\"{meaning}\"{post_in}";
                                }
                                else des = $" {val} ";
                            }
                        }
                        else if (!(tag.IndexOf($"operator_id@name") < 0))
                        {
                            //Получение UserName
                            //Описание формата:
                            //{["operator_id"#"name"]}
                            //  ┌---------------------"объединение тегов"
                            // {["operator_id#name" "Наряд трубка №"(число)]}
                            // {[operator_id@name "Наряд трубка №"(без пробелов-разделить)]}
                            // {["operator_id@name" "Пользователь №"(без пробелов-разделить)]}
                            // {[operator_id?name  "Гр.№"(добавить пробелы-разделить)]}
                            //  └----pre-------┘└---postin---┘

                            int uid = ev.JData == null || ev.JData.OperatorId <= 0 ? 0 : (int)ev.JData.OperatorId;
                            // Missing JData or an OperatorId of zero or less shows the unknownMS
                            // text.
                            if (uid == 0)
                            {
                                des = $"{pre_out}{pre_in}{App.StringResourcesService["unknownMS"]}{post_in}";
                            }
                            else
                            {
                                string? val;
                                // Cached or cache-service users win; the reference service is
                                // asked only after that.
                                if (FindUser(uid, out UserModel? user))
                                {
                                    des = $"{pre_out}{pre_in}{user.Name}{post_in}";
                                }
                                else
                                {
                                    val = App.ReferenceService.GetReferenceValue(uid, ReferenceType.User);
                                    if (val == null)
                                    {
                                        //Пропуск: Оператор данных нет, создаю запрос
                                        _operatorTask.AddIdentificator(uid);
                                        _operatorTask.AddBackIdentificator((int)ev.Id);
                                        // Until the reference arrives the numeric id is shown.
                                        des = $"{pre_out}{pre_in}{uid}{post_in}";
                                    }
                                    else
                                        des = $"{pre_out}{pre_in}{val}{post_in}";
                                }
                            }
                        }
                        else if (!(common.IndexOf("charge") < 0))
                        {
                            // The tag names a JData property by its JSON name; a missing value
                            // becomes "0", and a non-integer value makes int.Parse throw, which
                            // ends decoding. Found text is written without post_in and post_out.
                            string val_ = GetJDataObjPropertyValue(ev, tag)?.ToString() ?? "0";
                            //Зарядка
                            string? decodeCharge = chargeConsts.FirstOrDefault(ch => ch.Key == int.Parse(val_))?.Value;
                            if (!string.IsNullOrEmpty(decodeCharge))
                                des = $"{pre_out}{pre_in}{decodeCharge}";
                            else
                            {
                                if (string.IsNullOrWhiteSpace(ev.Description))
                                    des = post_out ?? "";
                                else des = "";
                            }
                        }
                        else if (tag.CompareTo("sections") == 0)
                        {
                            // Lists names of the event device's sections whose ids are in
                            // JData.Sections; with no named match the raw ids are used. Example:
                            // ids 1 and 3 without names give "[1, 3]".
                            var sec = "";

                            List<SectionModel>? lsect = App.DataService.Devices
                                .SelectMany(d => d.Sections, (d, s) => new { d, s })
                                .Where(a => a.d.Id == ev.DeviceId && ev.JData.Sections.Any(_s => _s == a.s.Id)).Select(a => a.s).ToList();
                            if (lsect?.Count > 0)
                            {
                                foreach (var s in lsect)
                                {
                                    if (string.IsNullOrWhiteSpace(sec))
                                        sec += s.Name;
                                    else sec += $", {s.Name}";
                                }
                            }
                            else
                            {
                                foreach (var s in ev.JData.Sections)
                                {
                                    if (string.IsNullOrWhiteSpace(sec))
                                        sec += $"{s}";
                                    else sec += $", {s}";
                                }
                            }

                            if (sec is { })
                                des = $"{pre_out}{pre_in}[{sec}]{post_in}{post_out}";
                            else des = pre_out ?? "";
                        }
                        else if (tag.CompareTo("user@device_user_name") == 0)
                        {
                            // Looks up the device user with id JData.User on the event's device;
                            // otherwise shows unknownMS for user 0 or "№ n".
                            DeviceUserModel? du = App.DataService.Devices
                                .SelectMany(d => d.DeviceUsers, (d, u) => new { d, u })
                                .Where(a => a.d.Id == ev.DeviceId && a.u.Id == ev.JData?.User).Select(a => a.u).FirstOrDefault();
                            var user = du?.Name ?? (ev.JData?.User == 0 ? App.StringResourcesService["unknownMS"]
                                   : $"№ {ev.JData?.User}");

                            des = $"{pre_out}{pre_in}\"{user}\"{post_in}{post_out}";
                        }
                        else //Обычным случаем (когда пусто) игнорирую
                        {
                            // Any other tag reads the JData property of that JSON name; a null
                            // value keeps only pre_out, dropping the prefix text.
                            string? val = GetJDataObjPropertyValue(ev, tag)?.ToString();
                            if (val == null) des = pre_out ?? "";
                            else des = $"{pre_out}{pre_in}{val}{post_in}{post_out}";
                        }

                        // Replaces every occurrence of the matched text in the description, not
                        // only this one.
                        ev.Description = ev.Description.Replace(item.Value, des);
                    }
                }
            }
            catch (Exception)  //Любая не обнаруженная ошибка приведет к срыву цикла
            {
            }
        }

        /// <summary>
        /// Applies only to class 4 with Reason neither 0 nor 255, treating Reason as a device user
        /// id. Text is appended, so each call must start from a freshly processed description.
        /// Example: Class 4, Reason 7, no such user appends the byHozOrgan text and "№7".
        /// </summary>
        private void DecodeAuthorrityUsers(ref EventModel _ev)
        {                        
            if (!(_ev.Class == 4 && _ev.Reason != 255) || _ev.Reason == 0) //Не авторизованный пользователь или пуст
                return;       
            
            EventModel ev = _ev;
            var d = App.DataService.Devices.SelectMany(d => d.DeviceUsers, (d, u) => new { d, u }).Where(a => a.d.Id == ev.DeviceId && a.u.Id == ev.Reason).Select(a => a.u).FirstOrDefault();
            if(_ev.JData?.Sections?.Count > 0) // Добавление списка разделов где пользователь авторизировался.
            {
                string name = "";
                var lsect = App.DataService.Devices
                                .SelectMany(d => d.Sections, (d, s) => new { d, s })
                                .Where(a => a.d.Id == ev.DeviceId
                                && ev.JData.Sections.Any(_s => _s == a.s.Id)).Select(a => a.s).ToList(); // Все разделы авторизации.
                // Keeps the order of JData.Sections; an id without a named section shows the
                // section text and the number.
                for (int _s = 0; _s < _ev.JData?.Sections?.Count; _s++)
                {
                    var section = lsect.FirstOrDefault(s => s.Id == ev.JData?.Sections[_s]); //Если разделов нет, добавить номер.
                    string sect = $"{App.StringResourcesService["section"]} {ev.JData?.Sections[_s]}";
                    if(section?.Name is not null)
                        sect = section.Name;

                    if(!string.IsNullOrEmpty(name))
                        name += ", ";
                    name += sect;
                }
                _ev.SectionName = name;
            }

            if (d is not null)
            _ev.Description += $" {App.StringResourcesService["byHozOrgan"]} \"{ d?.Name}\"";
            else _ev.Description += $" {App.StringResourcesService["byHozOrgan"]} №{ev.Reason}";
        }

        /// <summary>
        /// Decodes one event with its own pair of tasks; the command task is queued even in
        /// reference mode, the operator task only outside it. Section names are set last.
        /// </summary>
        private void DecodeEventDescription(ref EventModel _ev, bool modeReference = false)
        {
            ReferenceTask commandTask = new(ReferenceType.Command, null, ReferenceBackType.Event, null);
            ReferenceTask operatorTask = new(ReferenceType.User, null, ReferenceBackType.Event, null);
            EventModel ev = _ev;
            DecodeEventHandler(ref ev, ref commandTask, ref operatorTask);
            DecodeAuthorrityUsers(ref ev);

            if (commandTask is not null && commandTask.Identificators.Count > 0)
                App.ReferenceService.AddReferenceTask(commandTask);
            if (operatorTask.Identificators.Count > 0 && !modeReference)
                App.ReferenceService.AddReferenceTask(operatorTask);

            AddSectionsFromJdata(ref _ev);
        }
        /// <summary>
        /// One pair of tasks collects ids for the whole list and is handed over once, unless
        /// modeReference is set; Classes is read without a null check.
        /// </summary>
        public void DecodeEventsDescriptions(ref List<EventModel> evs, bool modeReference = false)
        {
            var statusconsts = Classes.Const.FirstOrDefault(c => c.Name == "status");
            var commandConsts = Classes.Const.GetConsts("DeviceCommands");
            ReferenceTask refCommandTask = new(ReferenceType.Command, null, ReferenceBackType.Event, null); //Рефы комманд
            ReferenceTask refOperatorTask = new(ReferenceType.User, null, ReferenceBackType.Event, null); //Рефы операторов
            for (int i = 0; i < evs.Count; i++)
            {
                EventModel ev = evs[i];
                DecodeEventHandler(ref ev, ref refCommandTask, ref refOperatorTask); //Обработка событий с запонением запросов
                DecodeAuthorrityUsers(ref ev);
            }

            if (refCommandTask.Identificators.Count > 0 && !modeReference)
                App.ReferenceService.AddReferenceTask(refCommandTask);
            if (refOperatorTask.Identificators.Count > 0 && !modeReference)
                App.ReferenceService.AddReferenceTask(refOperatorTask);

            foreach (var _ev in evs)
            {
                var cev = _ev;
                AddSectionsFromJdata(ref cev);
            }
        }

        /// <summary>
        /// Same steps as the List overload, for an observable collection.
        /// </summary>
        public void DecodeEventsDescriptions(ref ObservableCollection<EventModel> evs, bool modeReference = false)
        {
            var statusconsts = Classes.Const.FirstOrDefault(c => c.Name == "status");
            var commandConsts = Classes.Const.GetConsts("DeviceCommands");
            ReferenceTask refCommandTask = new(ReferenceType.Command, null, ReferenceBackType.Event, null); //Рефы комманд
            ReferenceTask refOperatorTask = new(ReferenceType.User, null, ReferenceBackType.Event, null); //Рефы операторов
            for (int i = 0; i < evs.Count; i++)
            {
                EventModel ev = evs[i];
                DecodeEventHandler(ref ev, ref refCommandTask, ref refOperatorTask); //Обработка событий с запонением запросов
                DecodeAuthorrityUsers(ref ev);
            }

            if (refCommandTask.Identificators.Count > 0 && !modeReference)
                App.ReferenceService.AddReferenceTask(refCommandTask);
            if (refOperatorTask.Identificators.Count > 0 && !modeReference)
                App.ReferenceService.AddReferenceTask(refOperatorTask);

            foreach (var _ev in evs)
            {
                var cev = _ev;
                AddSectionsFromJdata(ref cev);
            }
        }

        /// <summary>
        /// Finds the JDataModel property whose JsonProperty name equals the given name, not its C#
        /// name, by reflection on every call; returns null without JData or when no property
        /// matches.
        /// </summary>
        public object? GetJDataObjPropertyValue(EventModel ev, string propertyName)
        {
            if (ev.JData == null)
                return null;

            Type t = typeof(JDataModel);
            var prop = t.GetProperties().FirstOrDefault(it => it.GetCustomAttributes(true).Any(m =>
                    m is JsonPropertyAttribute attr && attr.PropertyName == propertyName));
            if (null != prop)
                return prop.GetValue(ev.JData, null);
            return null;
        }

        /// <summary>
        /// A null list is ignored; each event is processed, then the list is decoded with reference
        /// tasks queued, then the user cache is cleared.
        /// </summary>
        public void ProcessingEvents(ref List<EventModel>? events)
        {
            if (events == null)
                return;
            for(int i = 0; i < events.Count(); i++) // Предварительная обработка событий
            {
                EventModel el = events[i];
                ProcessingEvent(ref el);
            }
            DecodeEventsDescriptions(ref events);
            ClearUsersForDecode();
        }

        /// <summary>
        /// Returns the text for id in the named constant dictionary, or an empty string when the
        /// dictionary, key or value is missing.
        /// </summary>
        public string DictionaryValue(string dictionaryName, int id)
        {
            if (Classes.Const is not null)
            {
                var konsts = Classes.Const.GetConst(dictionaryName);
                if (konsts.Values is not null)
                {
                    var c = konsts.Values.FirstOrDefault(d => d.Key == id);
                    if (c is not null)
                    {
                        string? val = c.Value;
                        if (val is not null)
                        {
                            return val;
                        }
                    }
                }
            }
            return "";
        }
        #endregion
    }
}
