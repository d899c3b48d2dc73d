/*
 * Backs the schedule manager window, where a list of schedule periods is built from a template or
 * from scratch and then saved and assigned to one device section. Requests go out through
 * App.RequestService and App.ScheduleService. Every answer comes back through the single
 * AfterResponseHandled handler, which acts on the query name; ids of pending requests are kept in
 * waitRequestsList. A new schedule is saved in two steps: SCHEDULE_ADD returns its id, that id is
 * assigned to the section, and a successful SCHEDULE_ZONE_ASSIGN answer closes the window. A
 * selected real template skips the add and is assigned directly. The template entry with Id -1
 * stands for an unsaved new schedule.
 */
using ArmCross.Models;
using ArmCross.Models.ScheduleEntryModel;
using ArmCross.Services;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Views;
using Avalonia.Controls;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Schedule = ArmCross.Models.ScheduleEntryModel.ScheduleEntryModel.Schedule;
using ScheduleEntry = ArmCross.Models.ScheduleEntryModel.ScheduleEntryModel.ScheduleEntry;

namespace ArmCross.ViewModels
{
    public class ScheduleManagerViewModel : ViewModelBase
    {
        /// <summary>
        /// Id of the schedule to preselect once the SCHEDULES answer arrives; it stays 0 when the
        /// constructor gets no id.
        /// </summary>
        private uint _onLoadId = 0;
        private uint _device = 0;
        private uint _section = uint.MaxValue;
        private string scheduleName;
        private Schedule selectedTemplate;
        private ObservableCollection<ScheduleEntry> schedules;
        private bool isTemplate;

        public string ScheduleName
        {
            get => scheduleName;
            set => this.RaiseAndSetIfChanged(ref this.scheduleName, value, nameof(this.ScheduleName));
        }

        /// <summary>
        /// True for no selection or any real template, so the name can be typed only while the Id
        /// -1 "new schedule" entry is selected.
        /// </summary>
        public bool NameReadOnly => SelectedTemplate == null || SelectedTemplate?.Id != -1;

        public IReactiveCommand AddCommand { get; set; }
        public IReactiveCommand EditCommand { get; set; }
        public IReactiveCommand DeleteCommand { get; set; }
        public IReactiveCommand ClearCommand { get; set; }
        public IReactiveCommand CancelCommand { get; set; }
        public IReactiveCommand SaveCommand { get; set; }


        public Schedule SelectedTemplate
        {
            get => selectedTemplate;
            set
            {
                // Besides storing the value, the setter loads the chosen template: it copies the
                // name and requests its periods, or resets everything for the new-schedule entry.
                this.RaiseAndSetIfChanged(ref this.selectedTemplate, value, nameof(this.SelectedTemplate));
                if (SelectedTemplate != null)
                {
                    if (SelectedTemplate.Id != -1)
                    {
                        IsTemplate = true;
                        ScheduleName = SelectedTemplate.Name;
                        // Periods are requested only for stored templates with a positive id; the
                        // SCHEDULE_PERIODS answer then replaces Schedules.
                        if (SelectedTemplate.IsTemplate && SelectedTemplate.Id > 0) waitRequestsList.Add(App.RequestService.GetSchedulePeriods((uint)SelectedTemplate.Id));
                    }
                    else
                    {
                        IsTemplate = false;
                        ScheduleName = "";
                        // Choosing the new-schedule entry through this setter empties the list,
                        // unlike NewSchedule, which keeps it.
                        Schedules.Clear();
                    }
                }
                // Raised even when the value is null, so the name box and its read-only state
                // always follow the selection.
                this.RaisePropertyChanged(nameof(this.NameReadOnly));
                this.RaisePropertyChanged(nameof(this.ScheduleName));
            }
        }

        public ObservableCollection<Schedule> ScheduleTemplates { get; set; } = new ObservableCollection<Schedule>();

        public ObservableCollection<ScheduleEntry> Schedules
        {
            get
            {
                return schedules;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this.schedules, value, nameof(this.Schedules));
            }
        }


        public ScheduleEntry selectedSchedule;
        public ScheduleEntry SelectedSchedule
        {
            get => selectedSchedule;
            set
            {
                this.RaiseAndSetIfChanged(ref this.selectedSchedule, value, nameof(this.SelectedSchedule));
                // CanEdit is derived from the selection, so it has to be announced whenever the
                // selection changes.
                this.RaisePropertyChanged(nameof(this.CanEdit));
            }
        }

        public bool CanEdit { get => SelectedSchedule != null; }

        public bool IsTemplate
        {
            get => isTemplate;
            set
            {
                this.RaiseAndSetIfChanged(ref this.isTemplate, value, nameof(this.IsTemplate));
            }
        }

        /// <summary>
        /// The window passed as uc only supplies its Closed event, which detaches this view model
        /// from the response service.
        /// </summary>
        public ScheduleManagerViewModel(uint device, uint section, Window uc, uint? scheduleId = null)
        {            

            _device = device;
            _section = section;
            if (scheduleId != null) _onLoadId = scheduleId.Value;
            Schedules = new ObservableCollection<ScheduleEntry>();
            AddCommand = ReactiveCommand.Create(Add);
            EditCommand = ReactiveCommand.Create(Edit);
            DeleteCommand = ReactiveCommand.Create(Delete);
            ClearCommand = ReactiveCommand.Create(Clear);
            CancelCommand = ReactiveCommand.Create(Cancel);
            SaveCommand = ReactiveCommand.Create(Save);

            // The handler is attached before GetSchedules is sent, so the SCHEDULES answer that
            // fills the template list cannot be missed.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            App.RequestService.GetSchedules();
            uc.Closed += ScheduleManagerViewModel_Closed;
        }

        private void ScheduleManagerViewModel_Closed(object sender, System.EventArgs e)
        {
            // Without this, the app-wide response service would keep calling into this view model
            // after its window has closed.
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }

        /// <summary>
        /// Ids returned by sent requests; SCHEDULE_ADD and SCHEDULE_PERIODS answers are handled
        /// only when their id is listed here, and each id is removed once handled.
        /// </summary>
        List<long> waitRequestsList = new List<long>();
        private void ResponseService_AfterResponseHandled(Models.VallalinEmptyResponseModel response, string packet)
        {
            try
            {
                if (response.Query == "SCHEDULE_ADD" && waitRequestsList.Any(t => t == response.Id))
                {
                    waitRequestsList.RemoveAll(t => t == response.Id);
                    // A positive result is the new schedule's id, which is assigned right away to
                    // this device and section; -5 gets its own no-rights message.
                    if (response.Result > 0)
                    {
                        App.ScheduleService.SetSchedule(response.Result, _device, _section);
                    }
                    else if (response.Result == -5)
                    {
                        App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["scheduleNotSaved"] + ": " + App.StringResourcesService["ehNoRights"] + ".", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                    }
                    else
                    {
                        App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["scheduleNotSaved"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                    }
                }
                // This branch does not check waitRequestsList, so any SCHEDULE_ZONE_ASSIGN answer
                // reaching the handler is acted on.
                if (response.Query == "SCHEDULE_ZONE_ASSIGN")
                    if (response.Result > 0)
                    {
                        // The message is awaited first, so the window closes only after the user
                        // dismisses it.
                        App.ShellService.AddAction(async () =>
                        {
                            await MB.Show(App.StringResourcesService["scheduleSaved"], App.StringResourcesService["confirmation"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as ScheduleManager);
                            (UserControl as Window)?.Close();
                        });
                    }
                    else
                    {
                        App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["scheduleNotAssignedToSection"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                    }

                if (response.Query == "SCHEDULE_PERIODS" && waitRequestsList.Any(t => t == response.Id))
                {
                    waitRequestsList.RemoveAll(t => t == response.Id);

                    if (response.Result > 0)
                    {
                        var schedules = ScheduleEntry.ParseModels(packet);
                        // A new collection is assigned instead of refilling the old one, so the
                        // Schedules setter notifies the view of the change.
                        Schedules = new ObservableCollection<ScheduleEntry>(schedules);
                    }
                    else
                    {
                        App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["scheduleTemplateNotLoaded"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                    }
                }
                if (response.Query == "SCHEDULES")
                {
                    // The id is captured before the action is queued, so the lookup below uses the
                    // value from the moment the answer arrived.
                    var oldId = _onLoadId;
                    App.ShellService.AddAction(() =>
                   {
                       foreach (var schedule in App.DataService.Schedules.Where(t => t.IsTemplate).ToList())
                       {
                           ScheduleTemplates.Add(schedule);
                       }
                       // The new-schedule entry is always added last, after the stored templates.
                       ScheduleTemplates.Add(new Schedule() { Id = -1, Name = App.StringResourcesService["newSchedule"] });

                       // Example: with _onLoadId 0 and no schedule of id 0, both lookups fail, the
                       // action returns, and nothing is preselected.
                       var s1 = ScheduleTemplates.FirstOrDefault(t => t.Id == (int)oldId);
                       if (s1 == null)
                       {
                           s1 = App.DataService.Schedules.FirstOrDefault(t => t.Id == (int)oldId);
                           if (s1 == null) return;
                           // A non-template schedule is loaded by writing the field directly,
                           // which skips the setter; its periods are still fetched, and Save later
                           // stores the edited list as a new schedule under this name.
                           selectedTemplate = null;
                           ScheduleName = s1.Name;
                           IsTemplate = false;
                           waitRequestsList.Add(App.RequestService.GetSchedulePeriods((uint)s1.Id));
                           this.RaisePropertyChanged(nameof(this.SelectedTemplate));
                           this.RaisePropertyChanged(nameof(this.NameReadOnly));
                           this.RaisePropertyChanged(nameof(this.ScheduleName));
                       }
                       else
                       {

                           IsTemplate = s1.IsTemplate;
                           if (IsTemplate)
                           {
                               // Going through the setter here starts the period request for the
                               // template.
                               SelectedTemplate = s1;
                           }
                           else SelectedTemplate = null;
                           this.RaisePropertyChanged(nameof(this.ScheduleTemplates));
                       }
                   });
                }
            }
            catch (Exception ex)
            {
                App.LogService.Print(ex);
            }
        }


        private void NewSchedule()
        {
            // The field is written directly so the setter does not clear Schedules; periods copied
            // from a template stay as the start of the new schedule.
            selectedTemplate = ScheduleTemplates.FirstOrDefault(t => t.Id == -1);
            ScheduleName = "";
            IsTemplate = false;

            this.RaisePropertyChanged(nameof(this.SelectedTemplate));
            this.RaisePropertyChanged(nameof(this.NameReadOnly));
            this.RaisePropertyChanged(nameof(this.ScheduleName));
        }

        public async Task Add()
        {
            // A template's periods are not changed in place: after confirmation the work switches
            // to a new schedule that keeps the current entries.
            if (SelectedTemplate != null && SelectedTemplate.Id != -1)
            {
                MessageBoxResult res = await MB.Show(App.StringResourcesService["cantEditScheduleTemplate"], App.StringResourcesService["confirmation"], MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (res == MessageBoxResult.Cancel) return;
                NewSchedule();
            }

            // With nothing selected, the new-schedule entry is chosen so that Save takes the Id -1
            // path.
            if (SelectedTemplate == null) NewSchedule();

            var view = new ScheduleAddView();
            var vm = new ViewModels.ScheduleAddViewModel();

            view.DataContext = vm;
            vm.UserControl = view;
            await view.ShowDialog(UserControl as Window);

            if (view.Result != null)
            {
                var newSchedule = view.Result;
                // Eq decides duplicates; a period equal to any existing entry is dropped.
                if (!Schedules.Any(t => newSchedule.Eq(t))) Schedules.Add(view.Result);
            }
        }

        public async Task Edit()
        {
            // The template warning appears only when an entry is selected, since nothing is edited
            // otherwise.
            if (SelectedSchedule != null && SelectedTemplate != null && SelectedTemplate.Id != -1)
            {
                MessageBoxResult res = await MB.Show(App.StringResourcesService["cantEditScheduleTemplate"], App.StringResourcesService["confirmation"], MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (res == MessageBoxResult.Cancel) return;
                NewSchedule();
            }

            if (SelectedSchedule != null)
            {
                var oldSchedule = SelectedSchedule;

                var view = new ScheduleAddView();
                var vm = new ViewModels.ScheduleAddViewModel(SelectedSchedule);

                view.DataContext = vm;
                vm.UserControl = view;

                await view.ShowDialog(UserControl as Window);
                if (view.Result != null)
                {
                    var newSchedule = view.Result;
                    // If the edited period equals any entry, including the unchanged original, the
                    // list is left as it was; otherwise the old entry is swapped in place.
                    if (!Schedules.Any(t => newSchedule.Eq(t))) Schedules.Replace(oldSchedule, view.Result);
                }
            }
        }

        public async Task Delete()
        {
            if (SelectedTemplate != null && SelectedTemplate.Id != -1)
            {
                MessageBoxResult res = await MB.Show(App.StringResourcesService["cantEditScheduleTemplate"], App.StringResourcesService["confirmation"], MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (res == MessageBoxResult.Cancel) return;
                NewSchedule();
            }

            if (SelectedTemplate == null) NewSchedule();

            // With nothing selected, Remove finds nothing; the first remaining entry, or null for
            // an empty list, becomes the selection.
            Schedules.Remove(SelectedSchedule);
            SelectedSchedule = Schedules.FirstOrDefault();
        }


        public async Task Clear()
        {
            var res = await MB.Show(App.StringResourcesService["qNeedClearSchedule"], App.StringResourcesService["confirmation"], MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (res == MessageBoxResult.OK)
            {
                // Zero is passed as the schedule id for this device and section once the user
                // confirms.
                waitRequestsList.Add(App.ScheduleService.SetSchedule(0, _device, _section));
            }
        }
        public void Cancel()
        {
            (UserControl as ScheduleManager).Close();
        }
        public async void Save()
        { 
            // AddSchedule takes the template flag as an integer, 1 or 0.
            int isTemplate = 0;
            if (IsTemplate)
                isTemplate = 1;

            // An empty period list is refused before anything is sent.
            if (Schedules.Count == 0)
            {
                await MB.Show(App.StringResourcesService["scheduleShouldHavePeriod"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (SelectedTemplate == null)
            {
                // NewSchedule blanks the name, so the loaded name is saved first and put back
                // afterwards.
                var loadedName = ScheduleName;
                NewSchedule();
                ScheduleName = loadedName;
            }

            if (SelectedTemplate.Id == -1)
            {

                if (IsTemplate)
                {
                    // Only a template must be named by the user.
                    if (ScheduleName == null || ScheduleName == "")
                    {
                        await MB.Show(App.StringResourcesService["needNameToSaveAsTemplate"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    if (ScheduleName == null || ScheduleName.Length == 0)
                    {
                        var rnd = new Random();
                        // Example: an unnamed plain schedule gets the resource format filled with
                        // a random number from 0 to 1999999998 and today's long date.
                        ScheduleName = string.Format(App.StringResourcesService["scheduleNuberOfDate"], rnd.Next(0, 1999999999), DateTime.Now.ToLongDateString());
                    }
                }
            }
            else
            {
                // A real template is not added again; its id is assigned to the section directly
                // and the method ends.
                waitRequestsList.Add(App.ScheduleService.SetSchedule(SelectedTemplate.Id, _device, _section));
                return;
            }

            // The device's DomainId is needed for AddSchedule; if the device is not in
            // DataService.Devices, nothing is sent.
            var dev = App.DataService.Devices.FirstOrDefault(d => d.Id == _device);
            if (dev != null)
            {
                // The answer arrives as SCHEDULE_ADD, whose handler assigns the new id and
                // continues the save.
                waitRequestsList.Add(App.ScheduleService.AddSchedule(Schedules, ScheduleName, dev.DomainId, isTemplate));
            }
        }
    }
}
