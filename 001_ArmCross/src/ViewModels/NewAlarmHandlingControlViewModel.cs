/*
 * Drives the screen for handling one alarm. The constructor stores the alarm, sends requests for
 * its events and, when the user selector is shown, for the users tied to its device, then fills
 * Events, Users and FirstAlarmDate as the replies arrive through AfterResponseHandled, making
 * collection changes inside ShellService.AddAction. The current role flags and the alarm's review
 * state decide which buttons, captions, close reasons and hotkeys are offered. Send, close, cancel
 * and NeedHelp each call RequestService.AlarmClose with a reason code and share the commandSent
 * flag so one action is not sent twice. A one-second timer refreshes the elapsed time, and an
 * optional one-shot timer plays a repeating sound when an operator takes too long; Dispose
 * unsubscribes the handlers and stops both timers.
 */
using Avalonia.Input;
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Services.ResponseService.Responsers.EventResponser;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.ViewModels;
using ArmCross.Views;
using ArmCross.Views.Map;
using ArmCross.Views.SiteCard;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Timers;
using ArmCross.Models.AlarmGuardModel;
using ArmCross.Models.AlarmReasonModel;
using Avalonia.Controls;
using ArmCross.Interfaces;
using ArmCross.Utils.TimeUtils;
using HotkeyService = ArmCross.Services.HotkeyService;

namespace ArmCross.ViewModels;

public class NewAlarmHandlingControlViewModel : ViewModelBase, IHotkeyRoot, IDisposable
{
    /// <summary>
    /// Null when no alarm has been set; the ALARM_EVENTS reply is matched against this value.
    /// </summary>
    public int? AlarmId => Alarm?.AlarmId;

    /// <summary>
    /// Set once in the constructor from the alarm. Sites, the OPERATORS_BY_DEVICE reply check and
    /// the history handler all key on it, and it raises no change notification.
    /// </summary>
    int? deviceId = null;
    public int? DeviceId
    {
        get => deviceId;
        set => deviceId = value;
    }

    /// <summary>
    /// Casts the alarm's processing state to a nullable int; most visibility properties below
    /// compare it with ReviewProcessingState values.
    /// </summary>
    public int? ReviewState => (int?)Alarm.State;

    /// <summary>
    /// Sent as the comment text with every AlarmClose call and stored with alarms queued in close;
    /// picking an entry in SelectedComment overwrites it.
    /// </summary>
    public string comment = "";
    public string Comment
    {
        get => comment;
        set => this.RaiseAndSetIfChanged(ref comment, value);
    }

    /// <summary>
    /// True when at least one site of this device has a non-empty note; Note then shows the first
    /// such note only.
    /// </summary>
    public bool IsNoteVisible => Sites != null && Sites.Any(s => !string.IsNullOrEmpty(s.Note));

    public string Note => Sites?.FirstOrDefault(s => !string.IsNullOrEmpty(s.Note))?.Note;

    public ObservableCollection<EventModel> Events { get; set; } = new ObservableCollection<EventModel>();

    /// <summary>
    /// Prefix matched against directory code names in InitComments to pick the close comments for
    /// this screen.
    /// </summary>
    private string typeCode = "alarm_close_comments_";

    public ObservableCollection<DirectoryResourceModel> comments = new ObservableCollection<DirectoryResourceModel>();
    public ObservableCollection<DirectoryResourceModel> Comments
    {
        get => comments;
        set
        {
            // Replacing the whole collection also overwrites Comment with the collection's
            // ToString text before the change is raised.
            Comment = value.ToString();
            this.RaiseAndSetIfChanged(ref comments, value);
        }
    }

    private DirectoryResourceModel selectedComment;
    public DirectoryResourceModel SelectedComment
    {
        get => selectedComment;
        set
        {
            // Only a non-null pick copies its text into Comment, so clearing the selection keeps
            // what was typed.
            if (value != null)
            {
                Comment = value.ToString();
            }
            this.RaiseAndSetIfChanged(ref selectedComment, value);
        }
    }

    private ObservableCollection<UserModel> users;
    public ObservableCollection<UserModel> Users
    {
        get => users;
        set => this.RaiseAndSetIfChanged(ref users, value);
    }

    UserModel _selectedUser;
    public UserModel SelectedUser
    {
        get => _selectedUser;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedUser, value);
        }
    }

    private string registrationDate;
    public string RegistrationDate
    {
        get => registrationDate;
        set => this.RaiseAndSetIfChanged(ref registrationDate, value);
    }

    /// <summary>
    /// True only for officers while the alarm is in InProcessingByOperator or
    /// InProcessingByOfficer. It also gates the users request in the constructor and the F3 hotkey
    /// in GetHotkeys.
    /// </summary>
    public bool IsUsersVisible
    {
        get
        {
            bool sl = false;
            switch ((ArmCross.Models.ReviewProcessingState)ReviewState)
            {
                case ArmCross.Models.ReviewProcessingState.InProcessingByOperator:
                    if (IsOfficer) { sl = true; }
                    break;
                case ArmCross.Models.ReviewProcessingState.InProcessingByOfficer:
                    if (IsOfficer) { sl = true; }
                    break;
            }
            return sl;
        }
    }


    /// <summary>
    /// Reset to false by send and close; set to true by NeedHelp and by the arrival branch of send.
    /// </summary>
    public bool needHelp = false;
    public bool arrive = false;

    /// <summary>
    /// Caption for the F3 hotkey. SendButtonCaption swaps it for the selectPS resource in some
    /// states, so the label depends on whether that caption was read before GetHotkeys runs.
    /// </summary>
    string chooseButtonName = App.StringResourcesService["selectUser"];

    public string OldReviewText { get; set; } = "";

    private string firstAlarmDate;
    public string FirstAlarmDate
    {
        get => firstAlarmDate;
        set => this.RaiseAndSetIfChanged(ref firstAlarmDate, value);
    }

    /// <summary>
    /// Needs both the configuration switch and at least one site with non-blank extra info; it is
    /// raised again after the configuration is saved.
    /// </summary>
    public bool IsAdditionalInfoVisible => App.ConfigurationService.Sites_ShowAdditionalInfoField && Sites.Any(s => s.ExtraModel != null && !string.IsNullOrWhiteSpace(s.ExtraModel.AdditionalInfo));

    /// <summary>
    /// With several sites each non-blank block is written as the site name plus a colon, a line
    /// break and the text, with blocks split by CRLF. For sites A "x" and B "y" the result is
    /// "A:\r\nx\r\nB:\r\ny". A single site gives its text alone, and no sites give "".
    /// </summary>
    public string AdditionalInfo
    {
        get
        {
            string ret = "";
            if (Sites.Count > 1)
            {
                foreach (var site in Sites)
                {
                    if (site.ExtraModel != null)
                    {
                        if (!string.IsNullOrWhiteSpace(site.ExtraModel.AdditionalInfo))
                        {
                            if (ret.Length != 0) ret += "\r\n";
                            ret += site.Name + ":\r\n";
                            ret += site.ExtraModel.AdditionalInfo;
                        }
                    }
                }
            }
            else
            {
                if (Sites?.Count != 0 && Sites[0].ExtraModel != null)
                {
                    if (!string.IsNullOrWhiteSpace(Sites[0].ExtraModel.AdditionalInfo))
                        ret = Sites[0].ExtraModel.AdditionalInfo;
                }
            }
            return ret;
        }
    }

    /// <summary>
    /// Keeps text up to the second CRLF, then at most 70 characters, and appends "..." when either
    /// cut applies. For "A:\r\nx\r\nB:\r\ny" the first CRLF is at index 2 and the second at index
    /// 5, so the result is "A:\r\nx...". A single line of 70 characters or fewer is returned
    /// unchanged.
    /// </summary>
    public string AdditionalInfoTrimmed
    {
        get
        {
            string txt = AdditionalInfo;
            if (!string.IsNullOrWhiteSpace(txt))
            {
                int mpos = txt.IndexOf("\r\n");
                if (mpos != -1) mpos = txt.IndexOf("\r\n", mpos + 1);
                if (mpos != -1 || txt.Length > 70)
                {
                    if (mpos != -1) txt = txt.Substring(0, mpos);
                    if (txt.Length > 70) txt = txt.Substring(0, 70);
                    txt += "...";
                }
            }
            return txt;
        }
    }

    /// <summary>
    /// Null until the account service reports ready, so DomainId falls back to 0 before login
    /// completes.
    /// </summary>
    public UserModel CurrentUser
    {
        get
        {
            if (App.AccountService?.HasReady != true) return null;
            return App.AccountService.User;
        }
    }

    public uint DomainId => CurrentUser?.DomainId ?? 0;

    /// <summary>
    /// Rebuilt on every read by scanning every site in DataService for a device whose Id equals
    /// DeviceId. Each getter that reads Sites several times repeats that scan, and the result is a
    /// new list each time.
    /// </summary>
    public List<SiteModel> Sites => App.DataService.Sites.Where(s => s.Devices.Any(d => d.Id == (ulong?)DeviceId)).ToList();


    SiteModel selectedSite;
    public SiteModel SelectedSite
    {
        get => selectedSite;
        set => this.RaiseAndSetIfChanged(ref selectedSite, value);
    }

    /// <summary>
    /// Joins the non-empty addresses of the matched sites with ", ", skipping sites without an
    /// address.
    /// </summary>
    public string SiteAddresses
    {
        get
        {
            string result = "";
            for (int i = 0; i < Sites.Count; i++)
            {
                if (Sites[i].AddressText?.Length > 0)
                {
                    if (result.Length > 0) result += ", ";
                    result += Sites[i].AddressText;
                }
            }
            return result;
        }
    }

    public NewAlarmModel Alarm { get; set; }

    private string alarmTime;
    public string AlarmTime
    {
        get => alarmTime;
        set => this.RaiseAndSetIfChanged(ref alarmTime, value);
    }
    /// <summary>
    /// Created in initTimers; fires every second to refresh AlarmTime.
    /// </summary>
    private Timer alarmTimeTimer;

    private string isTimeUOPVisible;
    public string IsTimeUOPVisible
    {
        get => isTimeUOPVisible;
        set => this.RaiseAndSetIfChanged(ref isTimeUOPVisible, value);
    }

    private string isDomainVisible;
    public string IsDomainVisible
    {
        get => isDomainVisible;
        set => this.RaiseAndSetIfChanged(ref isDomainVisible, value);
    }


    public ObservableCollection<ReviewModel> History { get; set; }

    /// <summary>
    /// These four read DataService.Roles, while send and close check AccountService.Roles for the
    /// dispatcher and officer flags.
    /// </summary>
    public bool IsOperator => App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator);
    public bool IsOfficer => App.DataService.Roles.Roles.HasFlag(RolesEnum.Officer);
    public bool IsPoliceSquad => App.DataService.Roles.Roles.HasFlag(RolesEnum.PoliceSquad);
    public bool IsDispatcher => App.DataService.Roles.Roles.HasFlag(RolesEnum.SquadDispatcher);

    /// <summary>
    /// Created only for operators whose alarm is in InProcessingByOperator and when the configured
    /// long-processing time is non-zero; otherwise it stays null.
    /// </summary>
    public Timer processingTimer;

    /// <summary>
    /// A site choice is needed only when the device belongs to more than one site.
    /// </summary>
    public bool CanSelectSite => Sites != null && Sites.Count > 1;

    /// <summary>
    /// Allowed for police squad, dispatcher or officer roles, and only in ProcessedByPoliceTroop,
    /// ProcessingByOfficerAfterReturn or PoliceTroopAction. It adds the arrest and theft reasons
    /// and the F4/F5 hotkeys.
    /// </summary>
    public bool CanChooseCrime => (IsPoliceSquad || IsDispatcher || IsOfficer) && ReviewState != null && (ReviewState.Value == (int)ReviewProcessingState.ProcessedByPoliceTroop || ReviewState.Value == (int)ReviewProcessingState.ProcessingByOfficerAfterReturn || ReviewState.Value == (int)ReviewProcessingState.PoliceTroopAction);

    /// <summary>
    /// Requires the police squad or dispatcher role, and then either ProcessedByPoliceTroop, or an
    /// officer flag together with ClosedByOfficer.
    /// </summary>
    public bool IsClosingButtonsVisible => (ReviewState != null) && (IsPoliceSquad || IsDispatcher) && (ReviewState.Value == (int)ReviewProcessingState.ProcessedByPoliceTroop || (IsOfficer && ReviewState.Value == (int)ReviewProcessingState.ClosedByOfficer));

    /// <summary>
    /// Shown to police squad or dispatcher while the troop or squad dispatcher is processing the
    /// alarm, which is also when send takes its arrival branch.
    /// </summary>
    public bool IsArrivedVisible => (IsPoliceSquad || IsDispatcher) && (ReviewState.Value == (int)ReviewProcessingState.ProcessingByPoliceTroop || ReviewState.Value == (int)ReviewProcessingState.ProcessingBySquadDispatcher);

    public bool IsPoliceFaultButtonVisible => IsClosingButtonsVisible && !IsOperator;

    public bool IsDeclineVisible => (IsOperator || IsOfficer) || IsPoliceSquad;

    /// <summary>
    /// Hidden in ReturnedToOfficer, ProcessingByOfficerAfterReturn, PoliceTroopAction and
    /// ProcessedByPoliceTroop, for any role in the last of these.
    /// </summary>
    public bool IsSendVisible => ReviewState.Value != (int)ReviewProcessingState.ReturnedToOfficer && !(ReviewState.Value == (int)ReviewProcessingState.ProcessedByPoliceTroop && IsDispatcher) && ReviewState.Value != (int)ReviewProcessingState.ProcessingByOfficerAfterReturn && ReviewState.Value != (int)ReviewProcessingState.PoliceTroopAction && ReviewState.Value != (int)ReviewProcessingState.ProcessedByPoliceTroop;

    public bool IsNeedHelpBtnVisible => false;

    public bool IsCancelVisible => ReviewState.Value != (int)ReviewProcessingState.ProcessedByPoliceTroop && ReviewState.Value != (int)ReviewProcessingState.PoliceTroopAction;

    /// <summary>
    /// Each role may close only in its own states; holding several role flags makes the allowed
    /// states add up.
    /// </summary>
    public bool IsCloseVisible => (App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator) && ReviewState.Value == (int)ReviewProcessingState.InProcessingByOperator)
        || (App.DataService.Roles.Roles.HasFlag(RolesEnum.Officer) && (ReviewState.Value == (int)ReviewProcessingState.InProcessingByOfficer || ReviewState.Value == (int)ReviewProcessingState.ProcessingByOfficerAfterReturn))
        || (App.DataService.Roles.Roles.HasFlag(RolesEnum.PoliceSquad) && (ReviewState.Value == (int)ReviewProcessingState.ProcessedByPoliceTroop || ReviewState.Value == (int)ReviewProcessingState.PoliceTroopAction))
        || (App.DataService.Roles.Roles.HasFlag(RolesEnum.SquadDispatcher) && (ReviewState.Value == (int)ReviewProcessingState.ProcessedByPoliceTroop || ReviewState.Value == (int)ReviewProcessingState.PoliceTroopAction));

    public bool IsOnlyOperator => IsOperator && !IsOfficer && !IsPoliceSquad;

    /// <summary>
    /// Picks the caption from the state and role flags, first match wins. An operator who is also
    /// an officer in InProcessingByOperator is not IsOnlyOperator, so they get handOverToPS.
    /// Reading this property also changes chooseButtonName.
    /// </summary>
    public string SendButtonCaption
    {
        get
        {
            switch (ReviewState)
            {
                case (int)Models.ReviewProcessingState.InProcessingByOperator:
                    if (IsOnlyOperator)
                    {
                        chooseButtonName = App.StringResourcesService["selectPS"];
                        return App.StringResourcesService["handOverToOfficer"];
                    }
                    if (IsOfficer)
                    {
                        chooseButtonName = App.StringResourcesService["selectPS"];
                        return App.StringResourcesService["handOverToPS"];
                    }
                    return App.StringResourcesService["handOver"];

                case (int)Models.ReviewProcessingState.InProcessingByOfficer:
                    if (IsOfficer)
                    {
                        chooseButtonName = App.StringResourcesService["selectPS"];
                        return App.StringResourcesService["handOverToPS"];
                    }
                    return App.StringResourcesService["handOver"];
                case (int)Models.ReviewProcessingState.ProcessingByPoliceTroop:
                case (int)Models.ReviewProcessingState.ProcessingBySquadDispatcher:
                    if (IsPoliceSquad || IsDispatcher)
                    {
                        return App.StringResourcesService["arrival"];
                    }
                    return App.StringResourcesService["handOver"];
                case (int)Models.ReviewProcessingState.ProcessedByPoliceTroop:
                    if (IsPoliceSquad)
                    {
                        return App.StringResourcesService["returnToOfficer"];
                    }
                    else if (IsDispatcher)
                    {
                        return App.StringResourcesService["canthandOver"];
                    }
                    return App.StringResourcesService["handOver"];
                case (int)Models.ReviewProcessingState.ForwardedToOfficer:
                case (int)Models.ReviewProcessingState.ForwerdedToPoliceTroop:
                default:
                    return App.StringResourcesService["handOver"];
            }
        }
    }

    ObservableCollection<AlarmReasonModel> _Reasons = new ObservableCollection<AlarmReasonModel>();
    public ObservableCollection<AlarmReasonModel> Reasons
    {
        get => _Reasons;
        set { this.RaiseAndSetIfChanged(ref _Reasons, value); }
    }

    /// <summary>
    /// Rebuilt from scratch in a fixed order: four built-in reasons, the two crime reasons when
    /// CanChooseCrime, then every directory reason marked Actual. The order matters because close
    /// looks reasons up by index, and a rebuild after ALARM_UPD that adds or drops the crime
    /// reasons shifts the directory reasons by two.
    /// </summary>
    public void InitReasons()
    {
        Reasons.Clear();
        Reasons.Add(new AlarmReasonModel() { Id = (int)AlarmCloseReason.ClosedByReasonFalseAlarm, Description = App.StringResourcesService["falseAlarm"] });
        Reasons.Add(new AlarmReasonModel() { Id = (int)AlarmCloseReason.ClosedByReasonUserGuilty, Description = App.StringResourcesService["userGuilty"] });
        Reasons.Add(new AlarmReasonModel() { Id = (int)AlarmCloseReason.ClosedByReasonKTS, Description = App.StringResourcesService["ktsCheck"] });
        Reasons.Add(new AlarmReasonModel() { Id = (int)AlarmCloseReason.ClosedByReasonDeviceBroken, Description = App.StringResourcesService["deviceBroken"] });
        if (CanChooseCrime)
        {
            Reasons.Add(new AlarmReasonModel() { Id = (int)AlarmCloseReason.ClosedByReasonArrest, Description = App.StringResourcesService["arrest"] });
            Reasons.Add(new AlarmReasonModel() { Id = (int)AlarmCloseReason.ClosedByReasonStolen, Description = App.StringResourcesService["theft"] });
        }

        IEnumerable<AlarmReasonModel> filteredReasons = App.DataService.Reasons.Where(r => r.Actual);
        foreach (AlarmReasonModel f in filteredReasons)
            Reasons.Add(f);
    }

    AlarmReasonModel _SelectedReason;
    public AlarmReasonModel SelectedReason
    {
        get => _SelectedReason;
        set { this.RaiseAndSetIfChanged(ref _SelectedReason, value); }
    }


    /// <summary>
    /// Index into Reasons, with -1 meaning nothing picked. The F4 to F7 hotkeys set it, and close
    /// gives it priority over SelectedReason.
    /// </summary>
    int _SelectedReasonInt = -1;
    public int SelectedReasonInt
    {
        get => _SelectedReasonInt;
        set { this.RaiseAndSetIfChanged(ref _SelectedReasonInt, value); }
    }

    /// <summary>
    /// JSON shape of a close reply, with the device id and an integer closed flag.
    /// </summary>
    public class ReviewCloseResponseData
    {
        [JsonProperty(PropertyName = "device_id")]
        public int device_id;
        [JsonProperty(PropertyName = "is_closed")]
        public int is_closed;
    }

    public IReactiveCommand CancelCommand { get; private set; }

    public IReactiveCommand CloseCommand { get; private set; }

    public IReactiveCommand SendCommand { get; private set; }

    private int timeToLongProcessing;
    private bool useProcessingTimer = false;

    private bool commandSent = false; // To forbid duplicated press < ENTER cannot be used because of currentcontrol default logic >

    /// <summary>
    /// Alarm and DeviceId are set first because Sites, IsUsersVisible and ReviewState read them.
    /// The response handler is subscribed before the requests are sent so their replies can be
    /// handled.
    /// </summary>
    public NewAlarmHandlingControlViewModel(NewAlarmModel alarm)
    {
        RegistrationDate = DateTime.Now.ToString("G");
        Alarm = alarm;
        DeviceId = alarm.DeviceId;
        CloseCommand = ReactiveCommand.Create(close);
        CancelCommand = ReactiveCommand.Create(cancel);

        // Subtracting a time from itself gives a zero span, so the display starts at "00:00:00"
        // until the first tick.
        AlarmTime = (DateTime.Now - DateTime.Now).ToString(@"hh\:mm\:ss");
        // Send is disabled only when no user is selected, the role has the officer flag and the
        // alarm is in one of the two InProcessing states; in every other case it stays enabled.
        var hasIndicatedData = this.WhenAnyValue(t => t.SelectedUser, t2 => t2.ReviewState,
            (user, state) =>
            {
                var roles = App.DataService.Roles.Roles;
                if (user == null && ((roles.HasFlag(RolesEnum.Officer) && (state == (int)ReviewProcessingState.InProcessingByOfficer || state == (int)ReviewProcessingState.InProcessingByOperator)))) return false;
                return true;
            });

        SendCommand = ReactiveCommand.Create(send, hasIndicatedData);
        App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;

        // The reply comes back as an ALARM_EVENTS response and fills Events in the handler below.
        App.RequestService.AlarmEvents(alarm.AlarmId);

        // Users are fetched only when the selector is shown; the reply is matched on DeviceId.
        if(IsUsersVisible && DeviceId!=null) App.RequestService.OperatorsByDevice(DeviceId.Value, RolesEnum.PoliceSquad);

        // Defaults the site choice to the first matched site so OpenSiteCard has a target.
        if (Sites.Count > 0) SelectedSite = Sites[0];

        if (App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator))
        {
            if (Alarm.State == ArmCross.Models.ReviewProcessingState.InProcessingByOperator)
            {
                // The configured value is in seconds and Timer takes milliseconds, so 60 becomes
                // 60000; a value of 0 turns the alarm off.
                timeToLongProcessing = App.ConfigurationService.Alarm_LongProcessingTime * 1000;
                if (timeToLongProcessing != 0)
                {
                    // One-shot timer: after it fires it stays stopped until ResetAlertTimer or
                    // GiveExtraTime starts it again.
                    processingTimer = new Timer(timeToLongProcessing) { AutoReset = false };
                    processingTimer.Elapsed += ProcessingTimer_Elapsed;
                    // Tells Dispose that the timer exists and its handler must be removed.
                    useProcessingTimer = true;
                    processingTimer.Start();
                }
            }
        }

        initTimers();
        InitReasons();
        InitComments();
    }

    /// <summary>
    /// Leaves the alarm, commands and timers unset, so members that read Alarm or the commands
    /// expect the other constructor.
    /// </summary>
    public NewAlarmHandlingControlViewModel()
    {
    }

    /// <summary>
    /// Reapplies column visibility on the attached view and raises IsAdditionalInfoVisible again,
    /// since it reads a configuration switch.
    /// </summary>
    void ConfigurationService_SavedConfiguration(object sender, string e)
    {
        ((UserControl as NewAlarmHandlingControl)).SetColumnsVisibility();
        this.RaisePropertyChanged(nameof(IsAdditionalInfoVisible));
    }

    private void MediaEnded(object sender, EventArgs e)
    {
        PlayAlert();
    }

    /// <summary>
    /// Resets the interval so a later restart counts the full configured time again.
    /// </summary>
    private void ProcessingTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        PlayAlert();
        processingTimer.Interval = timeToLongProcessing;
    }

    /// <summary>
    /// Close releases the timer, so later calls to ResetAlertTimer or GiveExtraTime act on a timer
    /// that has been closed.
    /// </summary>
    public void StopAlert()
    {
        App.SoundService.StopSound(ArmCross.Services.SoundService.SoundType.LongProcessingSound);
        if (processingTimer != null)
            processingTimer.Close();
    }

    /// <summary>
    /// Stop then Start restarts the countdown from the full interval. It needs processingTimer to
    /// exist, which holds only on the operator path in the constructor.
    /// </summary>
    public void ResetAlertTimer()
    {
        App.SoundService.StopSound(ArmCross.Services.SoundService.SoundType.LongProcessingSound);
        processingTimer.Stop();
        processingTimer.Start();
    }

    /// <summary>
    /// Does nothing unless the long-processing sound is enabled. The sound repeats until StopSound
    /// is called by StopAlert, ResetAlertTimer or GiveExtraTime.
    /// </summary>
    private void PlayAlert()
    {
        if (App.ConfigurationService.Alarm_UseLongProcessingSound)
        {
            App.ShellService.AddAction(() =>
            {
                App.SoundService.PlaySound(Services.SoundService.SoundType.LongProcessingSound,
                    Services.SoundService.PlayingType.RepeatContinuously,
                    0,
                    0);
            });
        }
    }

    /// <summary>
    /// With exactly one site that site's card opens as a dialog; otherwise SelectedSite is used,
    /// and nothing opens when none is chosen.
    /// </summary>
    public async void OpenSiteCard()
    {
        if (Sites != null && Sites.Count == 1)
        {
            var scw = new CardWindow(Sites[0]);
            await scw.ShowDialog(App.MainWindow);
        }
        else if (SelectedSite != null)
        {
            var scw = new CardWindow(SelectedSite);
            await scw.ShowDialog(App.MainWindow);
        }
    }

    /// <summary>
    /// Looks up the guard entry for this alarm. When it names an operator the map shows that one
    /// with the site; otherwise the map shows the site with all of them. Only the first site of the
    /// alarm is used.
    /// </summary>
    public async void ShowSituationalMap()
    {
        var alarmGuard = App.DataService.AlarmGuards.FirstOrDefault(t => t.AlarmId == Alarm?.AlarmId);
        var site = Alarm.Sites.FirstOrDefault();
        var gz = alarmGuard?.Operator;
        if (gz != null)
            await MapWindow.MapView1SiteWithSentGZ(site, gz).ShowDialog(App.MainWindow);
        else
            await MapWindow.MapView1SiteWithGZs(site).ShowDialog(App.MainWindow);
    }

    void initTimers()
    {
        alarmTimeTimer = new Timer(1000) { AutoReset = true };
        alarmTimeTimer.Elapsed += OnAlarmTimerTick;
        alarmTimeTimer.Start();
    }

    /// <summary>
    /// The hh:mm:ss format leaves out whole days, so the day count is added in front when it is
    /// above zero. After 1 day, 2 h, 3 min and 4 s the text starts with 1 and ends with 02:03:04.
    /// App.TimeShift is subtracted from the local clock before the alarm's creation time.
    /// </summary>
    void OnAlarmTimerTick(object sender, ElapsedEventArgs e)
    {
        string ret = (DateTime.Now - App.TimeShift - Alarm.CreateTime).ToString(@"hh\:mm\:ss");
        int days = (DateTime.Now - App.TimeShift - Alarm.CreateTime).Days;

        if (days > 0)
            AlarmTime = $"{days} дн. {ret}";
        else
            AlarmTime = ret ?? "";
    }

    /// <summary>
    /// If the timer is running, the mute time is added to its interval; changing Interval on a
    /// running System.Timers.Timer restarts the countdown, so a 60000 ms interval with a 30 s mute
    /// becomes 90000 ms counted from now. If it has already fired, it is restarted with the mute
    /// time alone. Like ResetAlertTimer, it needs processingTimer to exist.
    /// </summary>
    public void GiveExtraTime()
    {
        App.SoundService.StopSound(ArmCross.Services.SoundService.SoundType.LongProcessingSound);
        if (processingTimer.Enabled)
        {
            processingTimer.Interval += App.ConfigurationService.Alarm_AlarmMuteTime * 1000;
        }
        else
        {
            processingTimer.Interval = App.ConfigurationService.Alarm_AlarmMuteTime * 1000;
            processingTimer.Start();
        }
    }

    /// <summary>
    /// One handler for every reply, told apart by Query and, for events and users, by Result
    /// matching this alarm or device.
    /// </summary>
    void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
    {
        try
        {
            if (response.Query == "ALARM_EVENTS" && response.Result == AlarmId)
            {
                var models = EventModel.ParseModels(packet);
                // An empty reply leaves the current Events list untouched.
                if (models.Count == 0) return;

                // Events are classified and their fields filled in before they reach the UI queue.
                App.ClassesService.ProcessingEvents(ref models);
                EventResponser.SetFields(models);
                App.ShellService.AddAction(() =>
                {
                    Events.Clear();
                    foreach (var @event in models)
                    {
                        // Walks from device to section to zone; if any level is missing, the event
                        // keeps the ZoneName it already has.
                        var zoneName = App.DataService.Devices?
                            .FirstOrDefault(t => (long)t.Id == @event.DeviceId)?
                            .Sections?.FirstOrDefault(t => t.Id == @event.SectionId)?
                            .Zones?.FirstOrDefault(t => t.Id == @event.ZoneId);
                        if (zoneName != null)
                            @event.ZoneName = zoneName.Name;
                        Events.Add(@event);
                    }
                    // The earliest event time is a Unix timestamp, converted and shown in the
                    // general date-time format.
                    FirstAlarmDate = Utils.TimeUtils.TimeUtils.UnixTimestampToDateTime(Events.Min(t => t.Time)).ToString("G");
                });
            }
            else if (response.Query == "ALARM_UPD")
            {
                // Not filtered by alarm id, so any ALARM_UPD refreshes the state-driven properties
                // here and rebuilds Reasons.
                App.ShellService.AddAction(() =>
                {
                    this.RaisePropertyChanged("Alarm");
                    this.RaisePropertyChanged("SendButtonCaption");
                    this.RaisePropertyChanged("IsNeedHelpBtnVisible");
                    this.RaisePropertyChanged("CanChooseCrime");
                    this.RaisePropertyChanged("Reasons");
                    this.RaisePropertyChanged("IsCancelVisible");
                    this.RaisePropertyChanged("IsSendVisible");
                    this.RaisePropertyChanged("IsCloseVisible");
                    this.RaisePropertyChanged("IsArrivedVisible");
                    InitReasons();
                });
            }
            else if (response.Query == "OPERATORS_BY_DEVICE" && response.Result == DeviceId)
            {
                var models = UserModel.ParseModels(packet);
                if (models.Count > 0)
                {
                    // A fresh collection is assigned at once, then filled inside the queued UI
                    // action.
                    Users = new ObservableCollection<UserModel>();
                    App.ShellService.AddAction(() =>
                    {
                        Users.Clear();
                        foreach (var m in models)
                        {
                            // Dispatchers see only users from their own domain; other roles see
                            // every user returned.
                            if (IsDispatcher)
                            {
                                if (m.DomainId == DomainId)
                                    Users.Add(m);
                            }
                            else
                                Users.Add(m);
                        }
                    });
                }
            }
            else if (response.Query == "ALARM_CLOSE" && response.Result < 0)
            {
                // A negative close result allows the commands to be sent again. It is not matched
                // against this alarm's id.
                commandSent = false;
            }
        }
        catch (Exception ex)
        {
            // Any failure while handling a reply is logged and dropped, so one bad packet does not
            // stop later replies.
            App.LogService.Print(ex);
        }
    }

    /// <summary>
    /// Replaces History only for this screen's device and raises the change by name.
    /// </summary>
    void AlarmService_ReviewHistoryEvent(int deviceId, List<ReviewModel> history)
    {
        if (DeviceId == deviceId)
        {
            History = new ObservableCollection<ReviewModel>(history);
            this.RaisePropertyChanged("History");
        }
    }


    /// <summary>
    /// Cancel sends ClosedByReasonNo with -1 for the next handler. Without an alarm id or state it
    /// only stops the alert, and commandSent is left unset.
    /// </summary>
    private void cancel()
    {
        if (!commandSent)
        {
            if (AlarmId != null && ReviewState != null)
            {
                App.RequestService.AlarmClose(AlarmId.Value, (int)AlarmCloseReason.ClosedByReasonNo, Comment, -1, "");
                commandSent = true;
            }
            else
            {
                StopAlert();
            }
        }
    }

    /// <summary>
    /// Sends the NeedHelp reason once and blocks repeats through commandSent.
    /// </summary>
    public void NeedHelp()
    {
        if (AlarmId != null && ReviewState != null && !commandSent)
        {
            needHelp = true;
            App.RequestService.AlarmClose(AlarmId.Value, (int)AlarmCloseReason.NeedHelp, Comment, -1, "");
            commandSent = true;
        }
    }

    /// <summary>
    /// -1 as next handler means nobody is chosen; a selected user passes their Id instead.
    /// </summary>
    private void send() 
    {
        if (!commandSent)
        {
            arrive = false;
            needHelp = false;

            if (AlarmId != null && ReviewState != null)
            {
                int nexttreatment = -1;
                int command = (int)AlarmCloseReason.Pass;
                if (SelectedUser != null)
                    nexttreatment = (int)SelectedUser.Id;

                // Прибытие
                if (Alarm.State == ReviewProcessingState.ProcessingByPoliceTroop || Alarm.State == ReviewProcessingState.ProcessingBySquadDispatcher)
                {
                    arrive = true;
                    command = (int)AlarmCloseReason.ArrManual;
                    // The alarm manager dock is found through the main window's view model, and
                    // its showArrive is set to this alarm's id; if the dock is absent the step is
                    // skipped.
                    var alarmManager = (((App.MainWindow as MainWindow)?.DataContext) as MainWindowViewModel)?.FindDock<AlarmManagerControl, AlarmManagerControlViewModel>();
                    var viewModel = alarmManager?.Item2;
                    if (viewModel != null)
                        viewModel.showArrive = AlarmId.Value;
                }
                App.RequestService.AlarmClose(AlarmId.Value, command, Comment, nexttreatment, "");
                commandSent = true;
                // After an arrival commandSent is cleared at once, so the button can be pressed
                // again for the next step.
                if (command == (int)AlarmCloseReason.ArrManual)
                    commandSent = false;
                // A squad dispatcher with the skip-officer option also reopens the alarm right
                // after handing it over from either InProcessing state.
                if (App.AccountService.Roles.HasFlag(RolesEnum.SquadDispatcher))
                {
                    if ((Alarm.State == ReviewProcessingState.InProcessingByOfficer
                        || Alarm.State == ReviewProcessingState.InProcessingByOperator)
                        && App.ConfigurationService.Alarm_SkipStepProcessingByOfficer)
                    {
                        App.RequestService.AlarmOpen(AlarmId.Value, App.StringResourcesService["autoOpeningAsPoliceSquadDispatcher"], "");
                    }
                }
            }
        }
    }

    private void close()
    {
        if (!commandSent)
        {
            // The index from a hotkey or list wins over any earlier SelectedReason. After a
            // Reasons rebuild the same index may point to another reason.
            if (SelectedReasonInt != -1)
                SelectedReason = Reasons.ElementAt(SelectedReasonInt);
            if (SelectedReason == null)
            {
                // With no reason chosen, an error box is shown, nothing is sent and commandSent
                // stays false.
                MessageBoxControl.MB.ShowAsync(App.StringResourcesService["selectAlarmCloseReason"], App.StringResourcesService["warningExcl"],
                    MessageBoxControl.MessageBoxButton.OK, MessageBoxControl.MessageBoxImage.Error);
            }
            else if (AlarmId != null && ReviewState != null)
            {
                needHelp = false;
                arrive = false;
                App.RequestService.AlarmClose(AlarmId.Value, SelectedReason.Id, Comment, -1, "");
                commandSent = true;
                // For a dispatcher who is also an officer, closing a ProcessedByPoliceTroop alarm
                // with the skip option queues the alarm's id as text, the comment and the reason
                // id in alarmsToClose, then reopens the alarm.
                if (App.AccountService.Roles.HasFlag(RolesEnum.SquadDispatcher)
                    && (App.AccountService.Roles.HasFlag(RolesEnum.Officer))
                    && Alarm.State == ReviewProcessingState.ProcessedByPoliceTroop
                    && App.ConfigurationService.Alarm_SkipStepProcessingByOfficerAfterPT)
                {
                    App.AlarmService.alarmsToClose.Add(new Models.IdNameTypeEntryModel<int>()
                    {
                        Id = AlarmId.Value.ToString(),
                        Name = Comment,
                        Value = SelectedReason.Id
                    });
                    App.RequestService.AlarmOpen(AlarmId.Value, App.StringResourcesService["autoOpeningAsPoliceSquadDispatcher"], "");
                }
            }
        }
    }

    void SelectFault()
    {
        // If the reason is not in the list, IndexOf(null) returns -1, which close treats as no
        // reason picked.
        var f = Reasons.FirstOrDefault(t => t.Id == (int)AlarmCloseReason.ClosedByReasonFalseAlarm);
        int indFalse = Reasons.IndexOf(f);
        SelectedReasonInt = indFalse;
    }

    void SelectUserGuilty()
    {
        var f = Reasons.FirstOrDefault(t => t.Id == (int)AlarmCloseReason.ClosedByReasonUserGuilty);
        SelectedReasonInt = Reasons.IndexOf(f);
    }

    void SelectArrest()
    {
        var f = Reasons.FirstOrDefault(t => t.Id == (int)AlarmCloseReason.ClosedByReasonArrest);
        SelectedReasonInt = Reasons.IndexOf(f);
    }

    void SelectStolen()
    {
        var f = Reasons.FirstOrDefault(t => t.Id == (int)AlarmCloseReason.ClosedByReasonStolen);
        SelectedReasonInt = Reasons.IndexOf(f);
    }

    /// <summary>
    /// Uses the alarm's own site list rather than Sites. Several sites prompt for a choice, and the
    /// card opens as a non-modal window.
    /// </summary>
    async void ShowSiteCard()
    {
        var sites = Alarm.Sites;
        if (sites != null && sites.Count > 0)
        {
            if (sites.Count == 1)
            {
                var scw = new CardWindow(sites.First());
                scw.Show();
            }
            else
            {
                var selectedSite = await MessageBoxControl.MB.Show(App.StringResourcesService["selectSite"], App.StringResourcesService["alarmMonitor"], sites);
                if (selectedSite != null)
                {
                    var scw = new CardWindow(selectedSite as SiteModel);
                    scw.Show();
                }
            }
        }
    }

    /// <summary>
    /// Needs the attached view to contain a ComboBox named UsersCombo; it focuses the box and opens
    /// its list.
    /// </summary>
    private void Choose()
    {
        ComboBox combo = (UserControl as NewAlarmHandlingControl).FindControl<ComboBox>("UsersCombo");
        combo.Focus();
        combo.IsDropDownOpen = true;
    }

    /// <summary>
    /// Built from the current visibility flags, so it must be fetched again after a state change.
    /// F9 for the site card is always present.
    /// </summary>
    public List<HotkeyService.HotkeyEntry> GetHotkeys()
    {
        List<HotkeyService.HotkeyEntry> list = new List<HotkeyService.HotkeyEntry>();
        if (IsSendVisible)
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["doSend"], send, HotkeyService.FButton.F2));
        if (IsCancelVisible)
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["doCancel"], cancel, HotkeyService.FButton.F11));
        if (IsCloseVisible)
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["doClose"], close, HotkeyService.FButton.F8));
        if (IsCloseVisible)
        {
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["falseAlarm"], SelectFault, HotkeyService.FButton.F6));
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["userGuilty"], SelectUserGuilty, HotkeyService.FButton.F7));
        }
        if (CanChooseCrime)
        {
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["arrest"], SelectArrest, HotkeyService.FButton.F4));
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["theft"], SelectStolen, HotkeyService.FButton.F5));
        }
        if (IsUsersVisible)
        {
            list.Add(new HotkeyService.HotkeyEntry(chooseButtonName, Choose, HotkeyService.FButton.F3));
        }
        list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["siteCard"], ShowSiteCard, HotkeyService.FButton.F9));
        return list;
    }

    public void Dispose()
    {
        App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
        if (alarmTimeTimer != null)
        {
            alarmTimeTimer.Elapsed -= OnAlarmTimerTick;
            alarmTimeTimer.Dispose();
        }
        // Set only when the processing timer was created, so this skips a null timer.
        if (useProcessingTimer)
        {
            processingTimer.Elapsed -= ProcessingTimer_Elapsed;
            StopAlert();
        }
    }

    /// <summary>
    /// Appends without clearing, first the directory entries whose code starts with the prefix,
    /// then 19 fixed entries with ids 0 to 18 in Spanish when the language code is "es" and in
    /// Russian otherwise. Calling it twice duplicates the list.
    /// </summary>
    public void InitComments()
    {

        IEnumerable<DirectoryResourceModel> filteredComments = App.DataService.Directories.Where(c => c.CodeName.StartsWith(typeCode));
        foreach (var c in filteredComments)
        {
            Comments.Add(c);
        }

        if (App.ConfigurationService.Shell_LanguageCode == "es")
        {
            Comments.Add(new DirectoryResourceModel() { Id = 0, Value = "Todo está bien en el objeto, no hay penetración" });
            Comments.Add(new DirectoryResourceModel() { Id = 1, Value = "La puerta está abierta" });
            Comments.Add(new DirectoryResourceModel() { Id = 2, Value = "Abrir ventana (ventana)" });
            Comments.Add(new DirectoryResourceModel() { Id = 3, Value = "Ventana (ventana) rota" });
            Comments.Add(new DirectoryResourceModel() { Id = 4, Value = "Falta el bloqueo" });
            Comments.Add(new DirectoryResourceModel() { Id = 5, Value = "Late checkout" });
            Comments.Add(new DirectoryResourceModel() { Id = 6, Value = "Llamado x/o" });
            Comments.Add(new DirectoryResourceModel() { Id = 7, Value = "Intrusión" });
            Comments.Add(new DirectoryResourceModel() { Id = 8, Value = "Electricista está trabajando" });
            Comments.Add(new DirectoryResourceModel() { Id = 9, Value = "Reviewer on object" });
            Comments.Add(new DirectoryResourceModel() { Id = 10, Value = "Dispositivo fallido" });
            Comments.Add(new DirectoryResourceModel() { Id = 11, Value = "Los dispositivos de ventilación del objeto funcionan" });
            Comments.Add(new DirectoryResourceModel() { Id = 12, Value = "Detector de incendios activado" });
            Comments.Add(new DirectoryResourceModel() { Id = 13, Value = "Motivo no establecido" });
            Comments.Add(new DirectoryResourceModel() { Id = 14, Value = "Violación de integridad del objeto" });
            Comments.Add(new DirectoryResourceModel() { Id = 15, Value = "Intruso en el objeto" });
            Comments.Add(new DirectoryResourceModel() { Id = 16, Value = "Host. Autoridad en el objeto" });
            Comments.Add(new DirectoryResourceModel() { Id = 17, Value = "GZ attack" });
            Comments.Add(new DirectoryResourceModel() { Id = 18, Value = "Sesiones de entrenamiento" });
        }
        else
        {
            Comments.Add(new DirectoryResourceModel() { Id = 0, Value = "На объекте все нормально, проникновение отсутствует" });
            Comments.Add(new DirectoryResourceModel() { Id = 1, Value = "Открыта дверь" });
            Comments.Add(new DirectoryResourceModel() { Id = 2, Value = "Открыто окно (форточка)" });
            Comments.Add(new DirectoryResourceModel() { Id = 3, Value = "Разбито окно (форточка)" });
            Comments.Add(new DirectoryResourceModel() { Id = 4, Value = "Отсутствует замок" });
            Comments.Add(new DirectoryResourceModel() { Id = 5, Value = "Позднее снятие х/о" });
            Comments.Add(new DirectoryResourceModel() { Id = 6, Value = "Отзвонился х/о" });
            Comments.Add(new DirectoryResourceModel() { Id = 7, Value = "Проникновение на объект" });
            Comments.Add(new DirectoryResourceModel() { Id = 8, Value = "Работает электромонтер ОПС" });
            Comments.Add(new DirectoryResourceModel() { Id = 9, Value = "Проверяющий на объекте" });
            Comments.Add(new DirectoryResourceModel() { Id = 10, Value = "Прибор неисправен" });
            Comments.Add(new DirectoryResourceModel() { Id = 11, Value = "Работают устройства вентиляции на объекте" });
            Comments.Add(new DirectoryResourceModel() { Id = 12, Value = "Сработал пожарный извещатель" });
            Comments.Add(new DirectoryResourceModel() { Id = 13, Value = "Причина не установлена" });
            Comments.Add(new DirectoryResourceModel() { Id = 14, Value = "Нарушение целостности объекта" });
            Comments.Add(new DirectoryResourceModel() { Id = 15, Value = "Нарушитель на объекте" });
            Comments.Add(new DirectoryResourceModel() { Id = 16, Value = "Хоз. Орган на объекте" });
            Comments.Add(new DirectoryResourceModel() { Id = 17, Value = "Нападение на ГЗ" });
            Comments.Add(new DirectoryResourceModel() { Id = 18, Value = "Учебно-тренировочные занятия" });
        }
    }

    /// <summary>
    /// Removes only the configuration handler; the response handler and timers are released by
    /// Dispose.
    /// </summary>
    ~NewAlarmHandlingControlViewModel()
    {
        App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
    }
}
