/*
 * Keeps the state and commands for handling one malfunction. The constructor starts a one-second
 * timer that refreshes the elapsed-time text, subscribes to handled server responses, asks the
 * request service for the malfunction's events and loads preset comments from the directory
 * entries. When a MALFUNCTION_EVENTS response carrying this malfunction's id arrives, its events
 * are parsed, enriched and placed into MalfEvents through the shell service. The close actions and
 * the site card are bound to F-keys. Dispose unhooks the response handler and stops the timer;
 * until then the response service still holds this handler.
 */
using ArmCross.Interfaces;
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Services.ResponseService.Responsers.EventResponser;
using ArmCross.Services.HotkeyService;
using ArmCross.Utils.CustomControls;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Views.SiteCard;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;

namespace ArmCross.ViewModels.MalfunctionsManager
{
    public class MalfunctionHandlerViewModel : ViewModelBase, IHotkeyRoot, IDisposable
    {
        /// <summary>
        /// Refilled from scratch on each matching events response.
        /// </summary>
        public ObservableCollection<EventModel> MalfEvents { get; set; } = new ObservableCollection<EventModel>();

        public MalfunctionHandlerViewModel(MalfunctionModel malfunction)
        {
            Malfunction = malfunction;
            // Subtracting two nearly equal clock readings gives a span of about zero, so
            // "00:00:00" shows until the first timer tick.
            MalfunctionTime = (DateTime.Now - DateTime.Now).ToString(@"hh\:mm\:ss");
            malfunctionTimer = new Timer(1000) { AutoReset = true };
            malfunctionTimer.Elapsed += MalfunctionTimer_Elapsed;
            // The handler is attached before the events request below is sent, so the reply to
            // that request reaches it.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            malfunctionTimer.Start();
            App.RequestService.GetMalfunctionEvents(malfunction.Id);
            // The preset comments are the values of directory entries whose CodeName starts with
            // "malfunction_comment".
            Comments = new ObservableCollection<string>(App.DataService.Directories.Where(c => c.CodeName.StartsWith(typeCode)).Select(c => c.Value));
        }

        /// <summary>
        /// Runs on the timer's thread once a second, and setting MalfunctionTime raises a property
        /// change each time the text differs.
        /// </summary>
        private void MalfunctionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed time is the current time, corrected by App.TimeShift, minus the
            // malfunction's creation time. The hh format only shows the hours within a day, so
            // whole days are prefixed on their own; 1 day 2:03:04 becomes "1 дн. 02:03:04".
            var mt = (DateTime.Now - App.TimeShift - Malfunction.CreateTime).ToString(@"hh\:mm\:ss");
            var days = (DateTime.Now - App.TimeShift - Malfunction.CreateTime).Days;
            if (days > 0)
                MalfunctionTime = $"{days} дн. {mt}";
            else
                MalfunctionTime = mt ?? "";
        }

        /// <summary>
        /// Leaves Malfunction null and creates no timer or subscription.
        /// </summary>
        public MalfunctionHandlerViewModel() { }

        public void CancelMalfunctionHandling()
        {
            // Cancel is the only close action sent without the operator's comment.
            App.RequestService.MalfunctionClose(Malfunction.Id, MalfunctionActionEnum.Cancel);
        }

        public void ShutdownMalfunction()
        {
            App.RequestService.MalfunctionClose(Malfunction.Id, MalfunctionActionEnum.ShutDown, Comment);
        }

        public void WriteMalfunctionIntoLog()
        {
            App.RequestService.MalfunctionClose(Malfunction.Id, MalfunctionActionEnum.Log, Comment);
        }

        /// <summary>
        /// Bound to a hotkey, hence async void. A single site opens its card directly. With several
        /// sites the user picks one, and a null selection opens nothing. Without any sites nothing
        /// happens.
        /// </summary>
        private async void ShowSiteCardAsync()
        {
            var sites = Malfunction.Sites;
            if (sites != null && sites.Count > 0)
            {
                if (sites.Count == 1)
                {
                    var scw = new CardWindow(sites.First());
                    scw.Show();
                }
                else
                {
                    var selectedSite = await MessageBoxControl.MB.Show(App.StringResourcesService["selectSite"], App.StringResourcesService["malfunctionMonitor"], sites);
                    if (selectedSite != null)
                    {
                        var scw = new CardWindow(selectedSite as SiteModel);
                        scw.Show();
                    }
                }
            }
        }

        public void Dispose()
        {
            malfunctionTimer.Elapsed -= MalfunctionTimer_Elapsed;
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
            malfunctionTimer.Stop();
            malfunctionTimer.Dispose();
        }

        public MalfunctionModel Malfunction { get; set; }
        public string Comment { get; set; }
        public ObservableCollection<string> Comments { get; set; }

        /// <summary>
        /// Null-safe id, compared against response.Result to filter event replies.
        /// </summary>
        public uint? MalfId { get { return Malfunction?.Id; } }

        public string AdditionalInfo
        {
            get
            {
                // With several sites, each non-blank text is prefixed by "Name:\r\n" and the
                // blocks are joined with "\r\n". A single site contributes its bare text without a
                // name.
                var info = "";
                var sites = Malfunction.Sites;
                if (sites != null && sites.Count > 0)
                {
                    if (sites.Count > 1)
                    {
                        foreach (var s in sites)
                        {
                            if (s.ExtraModel != null && !String.IsNullOrWhiteSpace(s.ExtraModel.AdditionalInfo))
                            {
                                if (info.Length > 0)
                                    info += "\r\n";
                                info += s.Name + ":\r\n";
                                info += s.ExtraModel.AdditionalInfo;
                            }
                        }
                    }
                    else
                    {
                        if (sites[0].ExtraModel != null && !string.IsNullOrWhiteSpace(sites[0].ExtraModel.AdditionalInfo))
                            info = sites[0].ExtraModel.AdditionalInfo;
                    }
                }
                return info;
            }
        }

        public string AdditionalInfoTrimmed
        {
            get
            {
                // Keeps the text before the second line break, which with several sites is the
                // first site's name line plus its first line. The result is capped at 70
                // characters and gets "..." whenever anything was cut or the text was already over
                // 70. For example, "A:\r\nx\r\nB:\r\ny" becomes "A:\r\nx...".
                var info = AdditionalInfo;
                if (!string.IsNullOrWhiteSpace(info))
                {
                    var charFound = info.IndexOf("\r\n");
                    if (charFound != -1) charFound = info.IndexOf("\r\n", charFound + 1);
                    if (!(charFound == -1) || info.Length > 70)
                    {
                        if (!(charFound == -1)) info = info.Substring(0, charFound);
                        if (info.Length > 70) info = info.Substring(0, 70);
                        info = info + "...";
                    }
                }
                return info;
            }
        }

        public SiteModel SelectedSite { get; set; }

        public string MalfunctionTime
        {
            get { return malfunctionTime; }
            set { this.RaiseAndSetIfChanged(ref malfunctionTime, value); }
        }
        private string malfunctionTime;

        /// <summary>
        /// True only when the configuration flag is set and at least one site has non-blank
        /// additional info.
        /// </summary>
        public bool IsAdditionalInfoVisible 
            => App.ConfigurationService.Sites_ShowAdditionalInfoField 
            && Malfunction.Sites != null && Malfunction.Sites.Count > 0
            && Malfunction.Sites.Any(s => s.ExtraModel != null && !string.IsNullOrWhiteSpace(s.ExtraModel.AdditionalInfo));

        private readonly Timer malfunctionTimer;
        private const string typeCode = "malfunction_comment";
        /// <summary>
        /// Called for every handled response, so the query name and the id decide whether it
        /// belongs here. Exceptions are logged and not rethrown.
        /// </summary>
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            try
            {
                if (response.Query == "MALFUNCTION_EVENTS" && response.Result == MalfId)
                {
                    var models = EventModel.ParseModels(packet);
                    // An empty result returns before the collection is touched, so the previously
                    // shown events stay.
                    if (models.Count == 0) return;
                    App.ClassesService.ProcessingEvents(ref models);
                    EventResponser.SetFields(models);
                    // The collection is changed inside an action handed to the shell service
                    // rather than directly on the response thread.
                    App.ShellService.AddAction(() =>
                    {
                        MalfEvents.Clear();

                        foreach (var e in models)
                        {
                            // Zone names are resolved through device, then section, then zone. If
                            // any link is missing, ZoneName keeps the value it already had.
                            var device = App.DataService.Devices?.FirstOrDefault(t => (long)t.Id == e.DeviceId);
                            var section = device?.Sections?.FirstOrDefault(t => t.Id == e.SectionId);
                            var zone = section?.Zones?.FirstOrDefault(t => t.Id == e.ZoneId);
                            if (zone != null)
                                e.ZoneName = zone.Name;

                            MalfEvents.Add(e);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                App.LogService.Print(ex);
            }
        }

        /// <summary>
        /// F2 writes to the log, F11 cancels, F8 shuts down and F9 opens the site card, all with no
        /// modifier.
        /// </summary>
        public List<HotkeyEntry> GetHotkeys()
        {
            var hotkeys = new List<HotkeyEntry>();
            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["writeIntoLog"], WriteMalfunctionIntoLog, FButton.F2, FMod.None));
            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["doCancel"], CancelMalfunctionHandling, FButton.F11, FMod.None));
            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["shutdown"], ShutdownMalfunction, FButton.F8, FMod.None));
            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["siteCard"], ShowSiteCardAsync, FButton.F9, FMod.None));
            return hotkeys;
        }
    }
}
