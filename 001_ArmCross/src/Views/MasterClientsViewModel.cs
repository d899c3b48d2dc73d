/*
 * Drives a multi-page wizard in which the user picks or names a site, a second domain and a main
 * domain and optionally fills in a new operator account; the wizard then sends the needed create
 * and delegate requests to the server and shows their progress. A separate page assigns a device
 * cluster to a domain. The State property is the hub: each assignment is first checked by
 * CantMove, then SetPageVisibility switches which page and buttons show. Next and Prev move the
 * state by one step, or by two when an existing site makes the domain page unnecessary. The nested
 * ConditionCommandManager holds an ordered list of ConditionCommand objects created by
 * InitCCManager; server responses arrive through ResponseService_AfterResponseHandled, which hands
 * each packet to the manager so that it can record results, send the commands that now qualify and
 * refresh the progress texts.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using ArmCross.Models;
using Avalonia.Controls;
using ReactiveUI;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using System.Collections.Generic;
using Newtonsoft.Json;
using ArmCross.Utils.StringHelper;
using ArmCross.Utils.ErrorHandler;

namespace ArmCross.ViewModels {
    /// <summary>
    /// View model for the wizard window; its pages are chosen only through the State property and
    /// its server work is delegated to the CCManager field.
    /// </summary>
    public class MasterClientsViewModel : ViewModelBase
    {
        /// <summary>
        /// Only ever set to true in the shown code, on entering the selectDomain and assignDevice
        /// pages.
        /// </summary>
        private bool _DomainsEnabled;

        public bool DomainsEnabled
        {
            get => _DomainsEnabled;
            set => this.RaiseAndSetIfChanged(ref _DomainsEnabled, value);
        }

        private MasterState _State;
        /// <summary>
        /// Current wizard page. Every write, including the first one in the constructor, runs
        /// CantMove before anything changes, so a rejected move leaves the page, captions and
        /// visibility flags untouched and only Status carries the reason.
        /// </summary>
        public MasterState State
        {
            get => _State;
            set { 
                // CantMove clears Status and then fills it with an error, so the user sees the
                // message while the page stays the same.
                if(CantMove(_State, value))
                    return;
                // Captions and visibility are updated before the backing field changes, so
                // bindings for the new page are already correct when the State change notification
                // is raised.
                switch (value) {
                    case MasterState.start:
                        NextCaption = App.StringResourcesService["next"];
                        PageTitle = App.StringResourcesService["wizardDescriptionTitle"];
                        AboutText = App.StringResourcesService["wizardDescription"];
                        // этот метод устанавливает что и где отображать
                         
                         SetPageVisibility(MasterState.start);
                        break;
                    case MasterState.selectSite:
                        NextCaption = App.StringResourcesService["next"];
                        PageTitle = App.StringResourcesService["selectCreateSite"];
                        SetPageVisibility(MasterState.selectSite);
                        break;
                    case MasterState.selectDomainPco:
                        NextCaption = App.StringResourcesService["next"];
                        PageTitle = App.StringResourcesService["selectCreateDelegDomain"];
                        SetPageVisibility(MasterState.selectDomainPco);
                        break;
                    case MasterState.selectDomain:
                        DomainsEnabled = true;
                        PageTitle = App.StringResourcesService["selectCreateDomain"];
                        NextCaption = App.StringResourcesService["next"];
                        SetPageVisibility(MasterState.selectDomain);
                        break;
                    case MasterState.createUser:
                        NextCaption = App.StringResourcesService["next"];
                        PageTitle = App.StringResourcesService["userCreation"];



                        SetPageVisibility(MasterState.createUser);
                        break;
                    case MasterState.changesOverview:
                        NextCaption = App.StringResourcesService["accept"];
                        PageTitle = App.StringResourcesService["selectedActionDescription"];
                        // OverviewText is a computed property without its own notification, so it
                        // is raised here to rebuild the summary from the choices made on the
                        // earlier pages.
                        this.RaisePropertyChanged(nameof(OverviewText));

                        SetPageVisibility(MasterState.changesOverview);
                        break;
                    // NextCaption is left as it was, since SetPageVisibility hides the Next button
                    // on this page.
                    case MasterState.finishing:
                        PageTitle = App.StringResourcesService["applyingChanges"];
                        SetPageVisibility(MasterState.finishing);
                        break;
                    case MasterState.finish:
                        NextCaption = App.StringResourcesService["next"];
                        PageTitle = App.StringResourcesService["applyingChanges"];
                        SetPageVisibility(MasterState.finish);
                        break;
                    
                    case MasterState.assignDevice:
                        DomainsEnabled = true;
                        PageTitle = App.StringResourcesService["assigningDeviceToDomain"];
                        NextCaption = App.StringResourcesService["complete"];
                        SetPageVisibility(MasterState.assignDevice);
                        break;
                }
                // Stores the new page and raises the change only when the value differs.
                this.RaiseAndSetIfChanged(ref _State, value);
            }
        }

        /// <summary>
        /// Validation or command message shown to the user; CantMove empties it on every State
        /// assignment, and Assign and the response handler set and clear it around the device
        /// request.
        /// </summary>
        private string _Status;
        public string Status {
            get => _Status;
            set => this.RaiseAndSetIfChanged(ref _Status, value);
        }
        
        /// <summary>
        /// Returns true when the move from one page to another must be blocked. Any move to a page
        /// with a lower enum value returns false at once, so going back never needs valid input.
        /// Forward moves are checked only for the page being left, and each failed rule overwrites
        /// Status, so the message of the last failing rule is the one shown.
        /// </summary>
        private bool CantMove(MasterState from, MasterState to)
        {
            bool erFlagged = false;
            string exFieldNames = "";
            Status = "";
            // Далее каждое поле проверяется на то что оно не пустое
            // если поле пустое, тогда проверка следующего (для вывода всех ошибок сразу)
            // из этого метода нельзя осуществлять переход по переменной состояния (стейт), по этому возвращается bool
            // если ошибка была найдена, то флаг erFlagged устанавливается в true, для того чтобы метод вернул значение о том что нельзя перейти
            // можно было рассматривать и переход вперёд по страницам, по в дизайне мы решили что переход вперёд по страницам обусловлен кнопкой next
            if ((int)from > (int)to)
                return false;

            // Only selectSite, selectDomainPco, selectDomain and createUser have rules; every
            // other source page passes.
            switch (from) {
                case MasterState.selectSite:
                    // The name is checked only for the move to selectDomainPco and only when the
                    // placeholder item with Id 0 (a new site) is selected. SelectedSite must not
                    // be null here, which holds because the constructor and Search always assign
                    // an item.
                    if (to == MasterState.selectDomainPco && SelectedSite.Id == 0) {
                        if (string.IsNullOrWhiteSpace(SiteName)) {
                            Status = App.StringResourcesService["emptySiteTitleField"];
                            erFlagged = true;
                        }
                        
                        // Null-conditional comparison: a null SiteName gives a null length and the
                        // test is false. A name of 129 characters is rejected, 128 is accepted.
                        if (SiteName?.Length > 128) {
                            Status = App.StringResourcesService["longSiteTitle"];
                            erFlagged = true;                     
                        }
                    }
                    break;
                case MasterState.selectDomainPco:
                    // Unlike the site check, this rule applies to any forward target. When an
                    // existing second domain is selected, the typed name is not needed and is not
                    // checked.
                    if (SelectedPcoDomain == null || SelectedPcoDomain.Id == 0) {
                        if (string.IsNullOrWhiteSpace(PcoDomainName)) {
                            Status = App.StringResourcesService["emptyDomainTitleField"];
                            erFlagged = true;
                        }
                        if (PcoDomainName?.Length > 250) {
                            Status = App.StringResourcesService["longDomainTitle"];
                            erFlagged = true;
                        }
                    }
                    break;
                case MasterState.selectDomain:
                    if (SelectedDomain == null || SelectedDomain.Id == 0) {
                        if (string.IsNullOrWhiteSpace(DomainName)) {
                            Status = App.StringResourcesService["emptyDomainTitleField"];
                            erFlagged = true;
                        }
                        if (DomainName?.Length > 250) {
                            Status = App.StringResourcesService["longDomainTitle"];
                            erFlagged = true;
                        }
                    }
                    break;
                case MasterState.createUser:
                    // The user fields are checked only when moving to changesOverview with
                    // operator creation on. Any other target from this page, or a ticked
                    // DontCreateOperator, reaches the else branch that returns false.
                    if (to == MasterState.changesOverview && !DontCreateOperator) { 
                        // An empty field adds its localized name to exFieldNames, joined by ", ".
                        // For example, an empty login and an empty password give "login, password"
                        // (localized), which fills the fieldsAreEmpty template below.
                        if (string.IsNullOrWhiteSpace(UserLogin) || UserLogin.Count() == 0) {
                            exFieldNames += App.StringResourcesService["loginLower"];
                            erFlagged = true;
                        }
                        if (string.IsNullOrWhiteSpace(UserName) || UserName.Count() == 0) {
                            exFieldNames += exFieldNames == "" ? App.StringResourcesService["nameLower"] : ", " + App.StringResourcesService["nameLower"];
                            erFlagged = true;
                        }
                        if (string.IsNullOrWhiteSpace(UserPassword) || UserPassword.Count() == 0) {
                            exFieldNames += exFieldNames == "" ? App.StringResourcesService["passwordLower"] : ", " + App.StringResourcesService["passwordLower"];
                            erFlagged = true;
                        }
                        if (string.IsNullOrWhiteSpace(UserContacts) || UserContacts.Count() == 0) {
                            exFieldNames += exFieldNames == "" ? App.StringResourcesService["contactsLower"] : ", " + App.StringResourcesService["contactsLower"];
                            erFlagged = true;
                        }

                        // Written before the later rules, so a space or a too-short value further
                        // down replaces this message. For example, an empty login gives the
                        // fieldsAreEmpty text, which the length rule below then replaces with
                        // loginShorterThanTwo because its length 0 is at most 2.
                        if (erFlagged)
                            Status = string.Format(App.StringResourcesService["fieldsAreEmpty"], exFieldNames);


                        // A login with any space character is rejected even when it is long
                        // enough.
                        if (UserLogin != null && UserLogin.Any(t => t == ' ')) {
                            erFlagged = true;
                            Status = App.StringResourcesService["loginFieldHaveSpace"];
                        }
                        // Only the first too-short field in the order login, name, password,
                        // contacts, phone is reported. A value of length 2 such as "ab" fails; a
                        // null value fails none of these tests, because the lifted comparison
                        // gives false.
                        if (UserLogin?.Length <= 2) {
                            erFlagged = true;
                            Status = App.StringResourcesService["loginShorterThanTwo"];
                        }
                        else if(UserName?.Length <= 2) {
                            erFlagged = true;
                            Status = App.StringResourcesService["nameMShorterThanTwo"];
                        }
                        else if(UserPassword?.Length <= 2) {
                            erFlagged = true;
                            Status = App.StringResourcesService["pswdShorterThanTwo"];
                        }
                        else if(UserContacts?.Length <= 2) {
                            erFlagged = true;
                            Status = App.StringResourcesService["contactsShorterThanTwo"];
                        }

                        else if(UserPhone <= 99) {
                            // Phone numbers up to 99 are rejected, so at least three digits are
                            // needed; the unset default of 0 also fails here. This branch returns
                            // at once instead of falling through to the final return.
                            erFlagged = true;
                            Status = App.StringResourcesService["phoneNumberShorterThanTwo"];
                            return true;
                        }
                    }
                    else return false; // для того чтобы передумать можно было вернутся.

                    break;
                case MasterState.assignDevice:
                    break;
            }
            return erFlagged;
        }
        /// <summary>
        /// Sets every page and button flag from one state, so exactly one page flag is true except
        /// for finishing and finish, which share the FinishVisible page.
        /// </summary>
        public void SetPageVisibility(MasterState state) {
            /*
            среди кнопок есть prev и next, на некоторых страницах один их них может не нужен (нарпимер prev на начальной странице и next на странице если всё завершилось), так вот для того 
            чтобы они не отображались используется этот метод, если кнопка не нужна она будет false, если она нужна будет true
            */
            StartVisible = state == MasterState.start;
            // Prev is hidden on the first page and on both final pages, so the user cannot step
            // back once commands start.
            PrevVisible = state != MasterState.start && state != MasterState.finishing && state != MasterState.finish;
            // On finishing, Next is hidden while commands are still running; on finish it shows
            // again.
            NextVisible = state != MasterState.finishing;
            CloseVisible = state != MasterState.finishing && state != MasterState.finish;
            
            SelectSiteVisible = state == MasterState.selectSite;
            SelectDomainPCOVisible = state == MasterState.selectDomainPco;
            SelectDomainVisible = state == MasterState.selectDomain;
            CreateUsersVisible = state == MasterState.createUser;
            ChangesOverviewVisible = state == MasterState.changesOverview;
            // finishing and finish use the same page; only the title and button visibility differ.
            FinishVisible = state == MasterState.finishing || state == MasterState.finish;
            AssignDeviceVisible = state == MasterState.assignDevice;
        }
        /// <summary>
        /// Reloads the domain list after a successful domain update. The cache read runs as a
        /// cache-controller action, and the collection work is posted to the shell so that bound
        /// collections change through the shell's action queue.
        /// </summary>
        private void FillAddedDomains() {
            App.CacheService.CacheController.AddAction(() => {
                DomainModel[] domains = App.CacheService.CacheController.GetDomains(null, null);

                App.ShellService.AddAction(() => {
                    // New collection instances replace the old ones; the property setters raise
                    // change notifications so the bound lists pick up the new objects. PcoDomains
                    // and SelectedDomain are not rebuilt here.
                    Domains = new ObservableCollection<KeyValueListItemModel>();
                    FilteredDomains = new ObservableCollection<KeyValueListItemModel>();
                    foreach (DomainModel domain in domains)
                        Domains.Add(new KeyValueListItemModel { Id = (int)domain.Id, Value = domain.Name, BindedItem = domain });

                    Domains.Insert(0, new KeyValueListItemModel() {Id = 0, Value = $"<!{App.StringResourcesService["newDomain"]}>"});
                        
                    // FilteredDomains becomes the same instance as Domains until the next
                    // SearchDomain call builds a separate filtered collection.
                    FilteredDomains = Domains;
                    // Resets the assign-domain selection to the placeholder item with Id 0.
                    SelectedAssignDomain = FilteredDomains.Where(t => t.Id == 0).FirstOrDefault();
                });
            });   
        }
        /// <summary>
        /// Handles every server response the app processes. Device-assignment replies are dealt
        /// with and end the method; every other query, including DOMAIN_UPD, continues into the
        /// wizard's progress tracking below.
        /// </summary>
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            switch (response.Query)
            {
                // Reply to the request sent by Assign. On success the message is shown and the
                // window closes; on failure the error text from ErrorHandler is shown and the
                // window stays open. Both paths clear Status and CommandSended on the shell queue.
                case "DEVICE_ASSIGN_DOMAIN":
                    try {
                        // A Result of zero or more counts as success; negative values are error
                        // codes that ErrorHandler turns into text.
                        if (response.Result >= 0) {
                            App.ShellService.AddAction(() => {
                                    MB.ShowAsync(App.StringResourcesService["deviceAssigned"],App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information);
                                    Status = "";
                                    CommandSended = false;
                                    Close();
                            });
                        }
                        else {
                            if(response.Result < 0) {
                                App.ShellService.AddAction(() => {
                                    MB.ShowAsync($"{App.StringResourcesService["deviceNotAssigned"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                                    Status = "";
                                    CommandSended = false;
                                });
                            }
                        }
                    }
                    catch (Exception exception) {
                        App.LogService.Print(exception);
                        Status = "";
                        CommandSended = false;
                    }
                    return;
                // A successful domain update refreshes the domain lists through FillAddedDomains.
                // The break lets this response also reach the progress check below.
                case "DOMAIN_UPD":
                    try {
                        if (response.Result >= 0) {
                            FillAddedDomains();
                        }
                    }
                    catch (Exception ex) {
                        App.LogService.Print(ex);
                    }
                    break;
                default: break;
            }
            
            try {
                // Commands that were never sent keep ReqId 0, so ignoring responses with Id 0
                // keeps PacketCheck from matching them.
                if (response.Id == 0) return;
                // Stores the result in the matching command and runs another send pass, which may
                // send the commands whose conditions depend on the id just received.
                CCManager.PacketCheck(response.Id, packet);
            
                ProgressValue = CCManager.GetProgress();
                ProgressStatus = CCManager.GetProgressStatus();
                FullProgress = CCManager.GetFullProgress();
                // Finished is true once no sent command still has Result 0, and at that point the
                // wizard moves to the finish page. Commands that were never sent do not hold it
                // back.
                if (CCManager.Finished()) State = MasterState.finish;
            }
            catch (Exception exception) {
                App.LogService.Print(exception);
            }
        }
        
        #region Команды

        public void InitSiteTypes()
        {
        }

        public IReactiveCommand PrevCommand { get; set; }
        public IReactiveCommand NextCommand { get; set; }
        public IReactiveCommand CloseCommand { get; set; }
        // Идентификатор созданного домена для последующих команд мастера
        public uint DomainId { get; set; } = 0;
        /// <summary>
        /// Id of the second domain created by the wizard; 0 until the create response arrives with
        /// a positive result.
        /// </summary>
        public int PcoDomainId { get; set; } = 0;
        public int SiteId { get; set; } = 0;
        public int UserId { get; set; } = 0;

        /// <summary>
        /// Owns the ordered create and delegate commands; filled once by InitCCManager and driven
        /// by Next and by server responses.
        /// </summary>
        private MasterClientsViewModel.ConditionCommandManager CCManager = new MasterClientsViewModel.ConditionCommandManager();

        /// <summary>
        /// Builds commands and collections, loads the lists, registers the wizard commands and
        /// subscribes to server responses.
        /// </summary>
        public MasterClientsViewModel() {
            InitSiteTypes();
            
            NextCommand = ReactiveCommand.Create(Next);
            PrevCommand = ReactiveCommand.Create(Prev);
            CloseCommand = ReactiveCommand.Create(Close);

            // The first State assignment already runs CantMove and SetPageVisibility, so the start
            // page flags are set before any list exists; the start page's rules do not touch the
            // lists.
            State = MasterState.start;
            
            // Empty collections are created first, so bindings have non-null lists while the
            // cached domains load in the background.
            Domains = new ObservableCollection<KeyValueListItemModel>();
            PcoDomains = new ObservableCollection<KeyValueListItemModel>();
            Sites = new ObservableCollection<KeyValueListItemModel>();
            FilteredSites = new ObservableCollection<KeyValueListItemModel>();

            // команда из кеша загружает домены - поэтому отдельная команда
            App.CacheService.CacheController.AddAction(() => {
                // Runs as a cache-controller action; the results are applied in the shell action
                // below.
                DomainModel[] domains = App.CacheService.CacheController.GetDomains(null, null);

                App.ShellService.AddAction(() => {
                    foreach (DomainModel domain in domains)
                        Domains.Add(new KeyValueListItemModel { Id = (int)domain.Id, Value = domain.Name, BindedItem = domain });

                    Domains.Insert(0, new KeyValueListItemModel() {Id = 0, Value = $"<{App.StringResourcesService["newDomain"]}>"});
                    SelectedDomain = Domains.Where(t => t.Id == 0).FirstOrDefault();

                    // Domains and PcoDomains are built from the same array but with separate item
                    // objects, so selecting in one list does not affect the other.
                    foreach (DomainModel domain in domains)
                        PcoDomains.Add(new KeyValueListItemModel { Id = (int)domain.Id, Value = domain.Name, BindedItem = domain });
                    PcoDomains.Insert(0, new KeyValueListItemModel() {Id = 0, Value = $"<{App.StringResourcesService["newDomain"]}>"});
                    // FilteredPcoDomains and FilteredDomains start as the very same instances as
                    // their source lists; the search methods later replace them.
                    FilteredPcoDomains = PcoDomains;
                    
                    FilteredDomains = Domains;
                    SelectedAssignDomain = FilteredDomains.Where(t => t.Id == 0).FirstOrDefault();
                    SelectedPcoDomain = PcoDomains.Where(t => t.Id == 0).FirstOrDefault();
                });
            });
            
            // Sites come straight from the data service, so this list is filled synchronously,
            // unlike the domains.
            foreach (SiteModel site in App.DataService.Sites) {
                Sites.Add(new KeyValueListItemModel{ Id = site.Id, Value = site.Name, BindedItem = site });
                FilteredSites.Add(new KeyValueListItemModel{ Id = site.Id, Value = site.Name, BindedItem = site });
            }

            // A placeholder with Id 0 at index 0 of both lists stands for "create a new site". The
            // Id 0 test in CantMove, OverviewText, Next, Prev and the commands depends on it, and
            // Search relies on Sites never being empty.
            Sites.Insert(0, new KeyValueListItemModel() {Id = 0, Value = $"<{App.StringResourcesService["newSite"]}>"});
            FilteredSites.Insert(0, new KeyValueListItemModel() {Id = 0, Value = $"<{App.StringResourcesService["newSite"]}>"});
            // Starts with the new-site placeholder selected, so SiteCreationVisible is true and
            // the name fields show.
            SelectedSite = FilteredSites.Where(t => t.Id == 0).FirstOrDefault();
            
            
            InitCCManager(); // это метод в котором команды добавляются в пачку команд, которые будут выполнены на последней странице
     
            // Subscribed last, after the commands exist, because every incoming response reaches
            // CCManager through this handler.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }

        /**
        Переход к следующей странице, если текущая страница - обзор изменений, тогда происходит отправка команд на сервер (последняя страница - о том что всё ок или неок)
        */
        private void Next() {
            // если выбрана существующая площадка, домен берётся из неё и страница выбора домена пропускается
            if (State == MasterState.selectDomainPco && SelectedSite.Id != 0) {
                // Jumps two pages forward and fills SelectedDomain with the list item whose Id
                // equals the chosen site's DomainId. SelectedDomain is assigned whether or not
                // State accepted the move, and is null if no loaded domain has that Id.
                State = State + 2;
                SelectedDomain = Domains.FirstOrDefault(t => t.Id == (SelectedSite.BindedItem as SiteModel).DomainId);
            }else {
                // On the overview page the first send pass runs before moving on, so every command
                // whose condition already holds is sent as the progress page appears.
                if (State == MasterState.changesOverview) {
                    CCManager.SendServerCommands();
                }
                // Highest numeric value in MasterState; on that page Next closes the window
                // instead of advancing.
                var maxEl = Enum.GetValues(typeof(MasterState)).Cast<int>().Max();
                if((int)State != maxEl)
                    State = State + 1;
                else Close();
            }
        }

        private void Prev() {
            // Mirrors the two-page skip in Next, so an existing site takes the user back past the
            // domain page they never saw.
            if (State == MasterState.createUser && SelectedSite.Id != 0)
            {
                State = State - 2;
            }else {
                // Backward moves always pass CantMove, so this only stops at the lowest enum
                // value.
                var minEl = Enum.GetValues(typeof(MasterState)).Cast<int>().Min();
                if((int)State != minEl)
                    State = State - 1;
            }
                
        }

        /// <summary>
        /// Does nothing when UserControl is not a Window.
        /// </summary>
        private void Close() {
            if (UserControl is Window window) {
                window.Close();
            }
        }



        /// <summary>
        /// Назначение устройства для домена и перемещения устройство
        /// </summary>
        public void Assign() {
            // The placeholder domain with Id 0 is not null and passes this check, so domain id 0
            // is sent if it stays selected.
            if (SelectedCluster != null) {            
                if (SelectedAssignDomain != null) {
                    // Sends the account, PIN code, cluster id and domain id; the reply arrives in
                    // ResponseService_AfterResponseHandled under DEVICE_ASSIGN_DOMAIN.
                    App.RequestService.AssignDeviceToDomain(Account, PinCode, SelectedCluster.Id, (uint)SelectedAssignDomain.Id);
                    Status = App.StringResourcesService["commandSendedWaitResponse"];
                    // Stays true until the reply handler or its catch block sets it back to false.
                    CommandSended = true;
                }
                else MB.ShowAsync(App.StringResourcesService["domainNotSelected"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else MB.ShowAsync(App.StringResourcesService["clusterNotSelected"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);               
        }
        #endregion


        #region Переменные
        private string _PageTitle;
        public string PageTitle
        {
            get => _PageTitle;
            set => this.RaiseAndSetIfChanged(ref _PageTitle, value);
        }
        
        private bool _StartVisible;
        public bool StartVisible
        {
            get => _StartVisible;
            set => this.RaiseAndSetIfChanged(ref _StartVisible, value);
        }
        
        private string _AboutText;
        public string AboutText
        {
            get => _AboutText;
            set => this.RaiseAndSetIfChanged(ref _AboutText, value);
        }
        
        private bool _SelectSiteVisible;
        public bool SelectSiteVisible
        {
            get => _SelectSiteVisible;
            set => this.RaiseAndSetIfChanged(ref _SelectSiteVisible, value);
        }

        private ObservableCollection<KeyValueListItemModel> filteredSites;
        public ObservableCollection<KeyValueListItemModel> FilteredSites {
            get => filteredSites;
            set => this.RaiseAndSetIfChanged(ref filteredSites, value);
        }

        private ObservableCollection<KeyValueListItemModel> filteredPcoDomains;
        public ObservableCollection<KeyValueListItemModel> FilteredPcoDomains {
            get => filteredPcoDomains;
            set => this.RaiseAndSetIfChanged(ref filteredPcoDomains, value);
        }

        private ObservableCollection<KeyValueListItemModel> filteredDomains;
        public ObservableCollection<KeyValueListItemModel> FilteredDomains {
            get => filteredDomains;
            set => this.RaiseAndSetIfChanged(ref filteredDomains, value);
        }

        private ObservableCollection<KeyValueListItemModel> _Sites;
        public ObservableCollection<KeyValueListItemModel> Sites
        {
            get => _Sites;
            set => this.RaiseAndSetIfChanged(ref _Sites, value);
        }
    
        private KeyValueListItemModel _SelectedSite;   
        /// <summary>
        /// Besides its own change, raises SiteCreationVisible, because that value is computed from
        /// the selection.
        /// </summary>
        public KeyValueListItemModel SelectedSite
        {
            get => _SelectedSite;
            set {  
                this.RaiseAndSetIfChanged(ref _SelectedSite, value);
                this.RaisePropertyChanged(nameof(SiteCreationVisible));

            }
        }
        
        /// <summary>
        /// True for no selection or for the new-site placeholder, so the name and detail fields
        /// show only when a site will be created.
        /// </summary>
        public bool SiteCreationVisible
        {
            get
            {
                bool res = false;
                if (SelectedSite == null || SelectedSite.Id == 0)
                {
                    res = true;
                }
                
                return res;
            }
        }
        
        private string _SiteName;
        public string SiteName
        {
            get => _SiteName;
            set => this.RaiseAndSetIfChanged(ref _SiteName, value);
        }

        private string searchString;
        /// <summary>
        /// Every change re-runs Search, which also replaces SelectedSite.
        /// </summary>
        public string SearchString {
            get => searchString;
            set {
                this.RaiseAndSetIfChanged(ref searchString, value);
                Search(value);
            }
        }

        private string searchPcoDomainString;
        public string SearchPcoDomainString {
            get => searchPcoDomainString;
            set {
                this.RaiseAndSetIfChanged(ref searchPcoDomainString, value);
                SearchPcoDomain(value);
            }
        }

        private string searchDomainString;
        public string SearchDomainString {
            get => searchDomainString;
            set {
                this.RaiseAndSetIfChanged(ref searchDomainString, value);
                SearchDomain(value);
            }
        }
        
        private IEnumerable<DirectoryResourceModel> _SiteTypes;
        /// <summary>
        /// The getter reads the directory entries with Type 2 on every call; the value stored by
        /// the setter is not what the getter returns.
        /// </summary>
        public IEnumerable<DirectoryResourceModel> SiteTypes {
            get => App.DataService.Directories.Where(r => r.Type == 2); //Колбэк для выпадающего списка (сделан иначе чем домены)
            set => this.RaiseAndSetIfChanged(ref _SiteTypes, value);
        }
        
        private DirectoryResourceModel _SelectedSiteType;
        public DirectoryResourceModel SelectedSiteType
        {
            get => _SelectedSiteType;
            set => this.RaiseAndSetIfChanged(ref _SelectedSiteType, value);
        }
        
        private IEnumerable<DirectoryResourceModel> _SiteCategories;
        public  IEnumerable<DirectoryResourceModel> SiteCategories {
            // Like SiteTypes, read fresh on each get: entries whose CodeName starts with
            // "site_categories".
            get => App.DataService.Directories.Where(r => r.CodeName.StartsWith("site_categories"));//Колбэк для выпадающего списка (сделан иначе чем домены)
            set => this.RaiseAndSetIfChanged(ref _SiteCategories, value);
        }
        
        private DirectoryResourceModel _SelectedCategory;
        public DirectoryResourceModel SelectedCategory
        {
            get => _SelectedCategory;
            set => this.RaiseAndSetIfChanged(ref _SelectedCategory, value);
        }
        
        private string _Comment;
        public string Comment
        {
            get => _Comment;
            set => this.RaiseAndSetIfChanged(ref _Comment, value);
        }
        
        private bool _SelectDomainPCOVisible;
        public bool SelectDomainPCOVisible
        {
            get => _SelectDomainPCOVisible;
            set => this.RaiseAndSetIfChanged(ref _SelectDomainPCOVisible, value);
        }
        
        /// <summary>
        /// Same rule as SiteCreationVisible, applied to the second-domain selection.
        /// </summary>
        public bool PcoDomainCreationVisible
        {
            get
            {
                bool res = false;
                if (SelectedPcoDomain == null || SelectedPcoDomain.Id == 0)
                {
                    res = true;
                }
                
                return res;
            }
        }
        
        private ObservableCollection<KeyValueListItemModel> _PcoDomains;
        public ObservableCollection<KeyValueListItemModel> PcoDomains
        {
            get => _PcoDomains;
            set => this.RaiseAndSetIfChanged(ref _PcoDomains, value);
        }
        
        private KeyValueListItemModel _SelectedPcoDomain;
        /// <summary>
        /// Raises PcoDomainCreationVisible together with its own change, because that value is
        /// computed from this selection.
        /// </summary>
        public KeyValueListItemModel SelectedPcoDomain
        {
            get => _SelectedPcoDomain;
            set
            {                
                this.RaiseAndSetIfChanged(ref _SelectedPcoDomain, value);
                this.RaisePropertyChanged(nameof(PcoDomainCreationVisible));
            } 
        }
        
        private bool _SelectDomainVisible;
        public bool SelectDomainVisible
        {
            get => _SelectDomainVisible;
            set => this.RaiseAndSetIfChanged(ref _SelectDomainVisible, value);
        }

        private bool _AssignDeviceVisible;
        public bool AssignDeviceVisible
        {
            get => _AssignDeviceVisible;
            set => this.RaiseAndSetIfChanged(ref _AssignDeviceVisible, value);
        }
        
        private string _PcoDomainName;
        public string PcoDomainName
        {
            get => _PcoDomainName;
            set => this.RaiseAndSetIfChanged(ref _PcoDomainName, value);
        }
        
        /// <summary>
        /// True for no selection or for the placeholder; Next may set SelectedDomain to null, which
        /// also counts as creating.
        /// </summary>
        public bool DomainCreationVisible
        {
            get
            {
                bool res = false;
                if (SelectedDomain == null || SelectedDomain.Id == 0)
                {
                    res = true;
                }
                
                return res;
            }
        }
        
        private ObservableCollection<KeyValueListItemModel> _Domains;
        public ObservableCollection<KeyValueListItemModel> Domains
        {
            get => _Domains;
            set => this.RaiseAndSetIfChanged(ref _Domains, value);
        }

        
        private KeyValueListItemModel _SelectedDomain;
        public KeyValueListItemModel SelectedDomain
        {
            get => _SelectedDomain;
            set
            {                
                this.RaiseAndSetIfChanged(ref _SelectedDomain, value);
                this.RaisePropertyChanged(nameof(DomainCreationVisible));
            } 
        }
        
        private KeyValueListItemModel _SelectedAssignDomain;
        /// <summary>
        /// Domain chosen on the assign-device page; SearchDomain and FillAddedDomains write it, not
        /// SelectedDomain.
        /// </summary>
        public KeyValueListItemModel SelectedAssignDomain
        {
            get => _SelectedAssignDomain;
            set => this.RaiseAndSetIfChanged(ref _SelectedAssignDomain, value);
        }
        
        private string _DomainName;
        public string DomainName
        {
            get => _DomainName;
            set => this.RaiseAndSetIfChanged(ref _DomainName, value);
        }
        
        private bool _CreateUsersVisible;
        public bool CreateUsersVisible
        {
            get => _CreateUsersVisible;
            set => this.RaiseAndSetIfChanged(ref _CreateUsersVisible, value);
        }
        
        private bool _DontCreateOperator = false;
        /// <summary>
        /// Setting it also flips CreateUserVisible to the opposite value; when true, CantMove skips
        /// the user checks and the user command counts as done without being sent.
        /// </summary>
        public bool DontCreateOperator
        {
            get => _DontCreateOperator;
            set {
                CreateUserVisible = !value;
                this.RaiseAndSetIfChanged(ref _DontCreateOperator, value);
            }
        }
        
        private bool _CreateUserVisible = true;
        public bool CreateUserVisible
        {
            get => _CreateUserVisible;
            set => this.RaiseAndSetIfChanged(ref _CreateUserVisible, value);
        }
        
        private string _UserName;
        public string UserName
        {
            get => _UserName;
            set => this.RaiseAndSetIfChanged(ref _UserName, value);
        }
        
        private string _UserLogin;
        public string UserLogin
        {
            get => _UserLogin;
            set => this.RaiseAndSetIfChanged(ref _UserLogin, value);
        }
        
        private string _UserPassword;
        public string UserPassword
        {
            get => _UserPassword;
            set => this.RaiseAndSetIfChanged(ref _UserPassword, value);
        }
        
        private string _UserContacts;
        public string UserContacts
        {
            get => _UserContacts;
            set => this.RaiseAndSetIfChanged(ref _UserContacts, value);
        }
        
        private ulong _UserPhone;
        /// <summary>
        /// Must be above 99 for CantMove to accept the createUser page.
        /// </summary>
        public ulong UserPhone
        {
            get => _UserPhone;
            set => this.RaiseAndSetIfChanged(ref _UserPhone, value);
        }
        
        private bool _ChangesOverviewVisible;

        public bool ChangesOverviewVisible
        {
            get => _ChangesOverviewVisible;
            set => this.RaiseAndSetIfChanged(ref _ChangesOverviewVisible, value);
        }
        
        private long account;
        public long Account
        {
            get => account;
            set => this.RaiseAndSetIfChanged(ref account, value);
        }
        
        private int pinCode;
        public int PinCode
        {
            get => pinCode;
            set => this.RaiseAndSetIfChanged(ref pinCode, value);
        }
        
        public ObservableCollection<ClusterModel> Clusters => App.DataService.Clusters;

        private ClusterModel selectedCluster;
        public ClusterModel SelectedCluster
        {
            get => selectedCluster;
            set => this.RaiseAndSetIfChanged(ref selectedCluster, value);
        }
        
        private bool commandSended;
        public bool CommandSended
        {
            get => commandSended;
            set => this.RaiseAndSetIfChanged(ref commandSended, value);
        }   
        /// <summary>
        /// Built anew on every read: one bullet line each for site, second domain, main domain and
        /// user, choosing the "selected" or "will be created" text by whether the selected item's
        /// Id is above 0.
        /// </summary>
        public string OverviewText {
            get {
                string res = "";
                // For example, a selected site named "North" gives "• " followed by the
                // selectedSiteX text with "North", ending in a newline.
                if (SelectedSite != null && SelectedSite.Id > 0) {
                    res += "• " + string.Format(App.StringResourcesService["selectedSiteX"], SelectedSite.Value) + "\n";
                }
                else res += "• " + string.Format(App.StringResourcesService["newSiteWillBeCreated"], SiteName) + "\n";

                if (SelectedPcoDomain != null && SelectedPcoDomain.Id > 0) {
                    res += "• " + string.Format(App.StringResourcesService["selectedDelegDomainX"], SelectedPcoDomain.Value) + "\n";
                }
                else res +=  "• " + string.Format(App.StringResourcesService["newDelegDomainWillBeCreated"], PcoDomainName) + "\n";

                // With an existing site, Next filled SelectedDomain from the site's own domain, so
                // the text explains that delegation uses that existing domain.
                if (SelectedDomain != null && SelectedDomain.Id > 0) {
                    // Assumes SelectedSite is not null, as in CantMove.
                    if(SelectedSite.Id == 0)
                        res += "• " + string.Format(App.StringResourcesService["selectedDomainX"], SelectedDomain.Value) + "\n";
                    else res += "• " + string.Format(App.StringResourcesService["delegFromExistentDomain"], SelectedDomain.Value) + "\n";
                }
                else res +=  "• " + string.Format(App.StringResourcesService["newDomainWillBeCreated"], DomainName) + "\n";

                // Matches the user command: with DontCreateOperator ticked no user request is
                // sent.
                if (DontCreateOperator) {
                    res += "• " + App.StringResourcesService["userCreationMissed"] + "\n";
                }
                else res += "• " + string.Format(App.StringResourcesService["newUserWillBeCreated"], UserName) + "\n";
                
                
                return res;
            }
        }// переменная для отображения подтверждения того что будет создано, строчка меняеться в зависимости от выбора домена и сайта (существующих или новых)

        private bool _FinishVisible;

        public bool FinishVisible {
            get => _FinishVisible;
            set => this.RaiseAndSetIfChanged(ref _FinishVisible, value);
        }
        
        private string _ProgressStatus;

        public string ProgressStatus {
            get => _ProgressStatus;
            set => this.RaiseAndSetIfChanged(ref _ProgressStatus, value);
        }
        
        private int _ProgressValue;

        public int ProgressValue {
            get => _ProgressValue;
            set => this.RaiseAndSetIfChanged(ref _ProgressValue, value);
        }

        private string _FullProgress;

        public string FullProgress {
            get => _FullProgress;
            set => this.RaiseAndSetIfChanged(ref _FullProgress, value);
        }
        
        private bool _PrevVisible;
        public bool PrevVisible
        {
            get => _PrevVisible;
            set => this.RaiseAndSetIfChanged(ref _PrevVisible, value);
        }
        
        private string _NextCaption; // это заголовок кнопки перехода вперёд (далее, принять, завершить)
        public string NextCaption
        {
            get => _NextCaption;
            set => this.RaiseAndSetIfChanged(ref _NextCaption, value);
        }
        
        private bool _NextVisible;
        public bool NextVisible
        {
            get => _NextVisible;
            set => this.RaiseAndSetIfChanged(ref _NextVisible, value);
        }
        
        private bool _CloseVisible;
        public bool CloseVisible
        {
            get => _CloseVisible;
            set => this.RaiseAndSetIfChanged(ref _CloseVisible, value);
        }

        private bool _DelegationSuccess;
        public bool DelegationSuccess {
            get => _DelegationSuccess;
            set => this.RaiseAndSetIfChanged(ref _DelegationSuccess, value);
        }

        #endregion

        /// <summary>
        /// Rebuilds FilteredSites as a new collection on every call and always leaves SelectedSite
        /// set to its first item.
        /// </summary>
        private void Search(string searchLine) {
            FilteredSites = new ObservableCollection<KeyValueListItemModel>();
            // An empty or whitespace search restores every site, including the placeholder.
            if (string.IsNullOrWhiteSpace(searchLine)) {
                foreach (KeyValueListItemModel item in Sites)
                    FilteredSites.Add(item);
            }
            else {
                // Case is ignored by lowering both sides. For example, "12" matches a site named
                // "Gate 12", a site with Id 3120, or a site with any device whose Account contains
                // those digits.
                string lowSearchLine = searchLine.ToLower();
                foreach (KeyValueListItemModel item in Sites) {
                    bool found = false;
                    if (item.BindedItem is SiteModel site) {
                        // The placeholder has no SiteModel attached, so it never matches a
                        // non-empty search.
                        found = site.Name.ToLower().Contains(lowSearchLine)
                            || site.Id.ToString().Contains(lowSearchLine)
                            || (site.Devices != null && site.Devices.Count > 0 && site.Devices.Any(d => d.Account.ToString().Contains(lowSearchLine)));
                    }
                    if (found)
                        FilteredSites.Add(item);
                }
                // When nothing matches, the placeholder (first in Sites) is kept, so
                // FilteredSites.First() below cannot fail and "new site" becomes the selection.
                if (FilteredSites.Count == 0)
                    FilteredSites.Add(Sites.First());
            }
            // Changing the search text also changes SelectedSite, which updates
            // SiteCreationVisible.
            SelectedSite = FilteredSites.First();
        }

        /// <summary>
        /// Same filtering as Search for second domains, matching name or Id only.
        /// </summary>
        private void SearchPcoDomain(string searchLine) {
            FilteredPcoDomains = new ObservableCollection<KeyValueListItemModel>();
            if (string.IsNullOrWhiteSpace(searchLine)) {
                foreach (KeyValueListItemModel item in PcoDomains)
                    FilteredPcoDomains.Add(item);
            }
            else {
                string lowSearchLine = searchLine.ToLower();
                foreach (KeyValueListItemModel item in PcoDomains) {
                    if (item.BindedItem is DomainModel domain && (domain.Name.ToLower().Contains(lowSearchLine) || domain.Id.ToString().Contains(lowSearchLine)))
                        FilteredPcoDomains.Add(item);
                }
                // Also checks PcoDomains.Count, because the list can still be empty while the
                // cached domains load.
                if (FilteredPcoDomains.Count == 0 && PcoDomains.Count > 0)
                    FilteredPcoDomains.Add(PcoDomains.First());
            }
            // FirstOrDefault leaves the selection null when both lists are empty.
            SelectedPcoDomain = FilteredPcoDomains.FirstOrDefault();
        }

        /// <summary>
        /// Filters the domains for the assign-device page; the selection it sets is
        /// SelectedAssignDomain.
        /// </summary>
        private void SearchDomain(string searchLine) {
            FilteredDomains = new ObservableCollection<KeyValueListItemModel>();
            if (string.IsNullOrWhiteSpace(searchLine)) {
                foreach (KeyValueListItemModel item in Domains)
                    FilteredDomains.Add(item);
            }
            else {
                string lowSearchLine = searchLine.ToLower();
                foreach (KeyValueListItemModel item in Domains) {
                    if (item.BindedItem is DomainModel domain && (domain.Name.ToLower().Contains(lowSearchLine) || domain.Id.ToString().Contains(lowSearchLine)))
                        FilteredDomains.Add(item);
                }
                if (FilteredDomains.Count == 0 && Domains.Count > 0)
                    FilteredDomains.Add(Domains.First());
            }
            // Null when Domains is still empty; Assign then refuses with the domainNotSelected
            // message.
            SelectedAssignDomain = FilteredDomains.FirstOrDefault();
        }


        /// <summary>
        /// Инициализация зависимых от других данных команд
        /// Если команда выполнена происходит сравнивание с таблицей команд (массив ниже) и дальнейшее её выполнение
        // ниже коды запросов -- Завести домен, зделегировать домен, добавить сайт,добавить пользователя, делегировать домен от пользователя
        // команды далее идут в определённом порядке, каждая последующая команда зависит от того отработала первая или нет
        // каждая команда состоит из четырёх этапов:
        // 1) условия - с какими переменными проверяется выполнение команды
        // 2) метод-запрос к серверу - метод вызывается если перемнные такие как результат выполнения прошло успешно
        // 3) условие успеха - проверяет, создан ли уже объект (домен, площадка, пользователь) или выполнено делегирование
        // 4)	сообщения к каждой команде - используются для отображения хода работы с данной командой (сообщения отображаются по очереди) 		
        /// </summary>
        private void InitCCManager() {
            // Registers five commands in a fixed order: main domain, second domain, site, user,
            // delegation. Each send pass walks this list, so a command whose condition needs an id
            // from an earlier reply waits until PacketCheck runs a pass after that reply. For
            // example, with everything new the first pass sends the two domain requests, the reply
            // for the main domain with Result 42 sets DomainId to 42, and the next pass sends the
            // site and user requests.
            CCManager.AddCommand( // если в мастер страницах домен такой был, то ничего не происходит, команда просто не выполняется, а следующая команда выполняется
                () => SelectedDomain?.Id == 0, // если условие верно..
                () => App.RequestService.AddDomain(DomainName, 0, 0), // вызывается метод для запроса
                () => SelectedDomain?.Id != 0 || DomainId != 0, // если домен был создан - то всё ок
                (packet) => {// результат запроса - если успешно - то записывается идентификтор созданного домена
                    // A positive Result is the new domain id; zero or negative leaves DomainId at
                    // 0, and negative values become the error text in GetFullProgress.
                    var response = JsonConvert.DeserializeObject<DozorEmptyResponseModel>(packet);
                    if (response.Result > 0) DomainId = (uint)response.Result;
                    return response.Result;
                }, 
                App.StringResourcesService["errorWhileCreationDomain"], 
                App.StringResourcesService["creationDomain"]
            );
            
            // Independent of the main domain, so on the first pass it is sent together with it.
            CCManager.AddCommand( // создание домена для делегирования, если не выбран существующий
                () => SelectedPcoDomain?.Id == 0,
                () => App.RequestService.AddDomain(PcoDomainName, 0, 0),
                () => SelectedPcoDomain?.Id != 0 || PcoDomainId != 0,
                (packet) => {
                    var response = JsonConvert.DeserializeObject<DozorEmptyResponseModel>(packet);
                    if (response.Result > 0) PcoDomainId = response.Result;
                    return response.Result;
                }, 
                App.StringResourcesService["errorWhileCreationDelegDomain"], 
                App.StringResourcesService["creationDelegDomain"]
            );
            
            // Sent only after a main domain id exists, whether selected or created. Its success
            // check is true for an existing site, so Invoke never sends it in that case.
            CCManager.AddCommand( // создание площадки, если домен выбран или создан
                () => (DomainId != 0 || SelectedDomain.Id != 0),
                () => // запрос создания сайта
                    App.RequestService.SetSite(new SiteModel() {
                        Name = SiteName,
                        Category = SelectedCategory == null ? 0 : SelectedCategory.Id,
                        Type = SelectedSiteType == null ? 0 : SelectedSiteType.Id,
                        Comment = Comment,
                        DomainId = (uint)(SelectedDomain.Id == 0 ? (int)DomainId : SelectedDomain.Id),
                        AddressText = ""
                    }),
                () => SiteId != 0 || SelectedSite.Id != 0,
                (packet) => {
                    // The new site id feeds the delegation command's condition and arguments.
                    var response = JsonConvert.DeserializeObject<DozorEmptyResponseModel>(packet);
                    if (response.Result > 0) SiteId = response.Result;
                    return response.Result;
                }, 
                App.StringResourcesService["errorWhileCreationSite"], 
                App.StringResourcesService["creationSite"]
            );
            
            // Needs the same domain id as the site. The password goes through ToMD5Hash before the
            // request is built, and the roles value combines six RolesEnum flags.
            CCManager.AddCommand( // если было указано то что нужно добавить пользователя, то запрос происходит - если нет, то нет
                () => !DontCreateOperator && (DomainId != 0 || SelectedDomain.Id != 0),
                () => App.RequestService.AddUser(new UserModel() {
                    Login = UserLogin,
                    Name = UserName,
                    Active = true,
                    DomainId = (uint)(SelectedDomain.Id == 0 ? (int)DomainId : SelectedDomain.Id),
                    Password = UserPassword.ToMD5Hash(),
                    Phone = UserPhone,
                    Roles = RolesEnum.LawyerDom | RolesEnum.DomainAdmin | RolesEnum.Officer | RolesEnum.Operator | RolesEnum.Engineer | RolesEnum.HozOrgan,
                    Contacts = UserContacts
                }),
                () => UserId != 0 || DontCreateOperator,
                (packet) => {
                    // A positive Result becomes UserId, which marks the command as done in the
                    // progress texts.
                    var response = JsonConvert.DeserializeObject<DozorEmptyResponseModel>(packet);
                    if (response.Result > 0) UserId = response.Result;
                    return response.Result;
                }, 
                App.StringResourcesService["errorWhileCreationUser"], 
                App.StringResourcesService["creationUser"]
            );

            // Waits for both a site id and a second-domain id, each either selected or created,
            // and passes whichever of the two is set.
            CCManager.AddCommand( // делегирование домена после успешного создания селайта, вставка в базу данных, выполняется методом RequestService.DelegateForce
                () => (SiteId != 0 || SelectedSite.Id != 0) && (PcoDomainId != 0 || SelectedPcoDomain.Id != 0),
                () => App.RequestService.DelegateForce(SelectedSite.Id == 0 ? SiteId : SelectedSite.Id, SelectedPcoDomain.Id == 0 ? PcoDomainId : SelectedPcoDomain.Id),
                () => DelegationSuccess,
                (packet) => {
                    // DelegationSuccess is this command's success check, so a non-positive Result
                    // leaves the command unsuccessful.
                    var response = JsonConvert.DeserializeObject<DozorEmptyResponseModel>(packet);
                    if (response.Result > 0) DelegationSuccess = true;
                    else DelegationSuccess = false;
                    
                    return response.Result;
                },
                App.StringResourcesService["errorWhileDelegation"],
                App.StringResourcesService["makingDelegation"]
            );
        }

        /// <summary>
        /// Turns a raw response packet into the command's Result: 0 means still waiting, negative
        /// is an error code, positive is success or a new id.
        /// </summary>
        public delegate int PacketWorkDelegate(string packet);

        /// <summary>
        /// Класс обертка набора команд с получением сообщений о прогрессе выполнении этих команд.
        /// Используется для логического связывания между собой команд и выполнения их строго в определенном порядке,
        /// для создания, обновления и делегирования домена, площадки и пользователя.
        /// </summary>
        public class ConditionCommandManager {
            /// <summary>
            /// Order matters: SendServerCommands and the progress texts walk the list in the order
            /// AddCommand was called.
            /// </summary>
            public List<ConditionCommand> Commands { get; set; }
            
            /// <summary>
            /// One pass over all commands; each sends at most once in its lifetime, so repeated
            /// passes only send commands whose conditions have since become true.
            /// </summary>
            public void SendServerCommands() {
                foreach (ConditionCommand e in Commands)
                    e.Invoke();
            }

            /// <summary>
            /// Appends a command; nothing is sent until SendServerCommands runs.
            /// </summary>
            public void AddCommand(Func<bool> condition, Func<uint> command, Func<bool> success, PacketWorkDelegate packetWork, string error, string description) {
                Commands.Add(new ConditionCommand() {
                    Condition = condition,
                    Command = command,
                    Success = success,
                    PacketWork = packetWork,
                    ErrorMessage = error,
                    Description = description
                });   
            }

            /// <summary>
            /// Matches the reply to the first command with that request id, stores the parsed
            /// result and runs another pass so dependent commands can go out. Replies that match no
            /// command are ignored.
            /// </summary>
            public void PacketCheck(uint reqId, string packet) {
                var cc = Commands.FirstOrDefault(t => t.ReqId == reqId);
                
                if (cc != null) {
                    cc.Result = cc.PacketWork(packet);
                    SendServerCommands();
                }
            }

            /// <summary>
            /// One line per command, in list order, and a final success line only when every
            /// command is done or skipped.
            /// </summary>
            public string GetFullProgress() {
                string res = "";

                bool success = true;

                foreach (var command in Commands) {
                    
                    if(res.Count() > 0)
                        res += "\n";
                    
                    // Success without sending means the object already existed or the step was not
                    // wanted, shown as skipped.
                    if (command.Success() && !command.Sent) {
                        res += string.Format(App.StringResourcesService["xMissed"], command.Description);
                    }
                    else if (command.Success() && command.Sent) {
                        res += string.Format(App.StringResourcesService["xCompletedSuccessfully"], command.Description);
                    }
                    else if (command.Sent && command.Result == 0) {
                        // Sent but not yet answered: shown as in progress and it prevents the
                        // final success line.
                        res += string.Format(App.StringResourcesService["performedX"], command.Description);
                        success = false;
                    }
                    else {
                        // Covers a command that failed or was never sent because its condition
                        // stayed false; the error code text or the note about earlier steps is
                        // added as needed.
                        success = false;
                        res += command.ErrorMessage;
                        if (command.Result < 0) 
                            res += " " + ErrorHandler.GetErrorMessage(command.Result);

                        if (command.Sent == false)
                            res += " " + App.StringResourcesService["prevStepsNotCompleted"];
                    }
                }

                // Two newlines set the closing message apart from the per-command lines.
                if (success)
                    res += "\n\n" + App.StringResourcesService["successfullyDone"];

                return res;
            }
            
            /// <summary>
            /// Short status: commands that are done are skipped, waiting ones add their description
            /// and all others add their error message, joined by ", ".
            /// </summary>
            public string GetProgressStatus() {
                string res = "";
                
                foreach (ConditionCommand command in Commands) {
                    if (command.Success()) {
                        continue;
                    }

                    if (res.Count() > 0)
                        res += ", ";
                    
                    if (command.Sent && command.Result == 0) {
                        res += command.Description;
                    }
                    else
                        res += command.ErrorMessage;
                }

                // Nothing left to report means every command succeeded or was skipped.
                if (res.Length == 0)
                    res = App.StringResourcesService["successfullyDone"];

                return res;
            }

            /// <summary>
            /// Gives each successful command an equal share of 100. With five commands the share is
            /// 100 / 5 + 1 = 21, so three done gives 63 and all five give 105, capped to 100.
            /// </summary>
            public int GetProgress() {
                int res = 0;
                
                int steps = 100 / Commands.Count() + 1;
                
                foreach (ConditionCommand command in Commands)
                    if (command.Success())
                        res += steps;

                if (res > 100)
                    res = 100;

                return res;
            }

            /// <summary>
            /// True when no sent command still has Result 0; commands that were never sent do not
            /// count as waiting.
            /// </summary>
            public bool Finished() {
                bool finished = true;
                foreach (ConditionCommand command in Commands) {
                    if (command.Sent && command.Result == 0)
                        finished = false;
                }

                return finished;
            }
            
            /// <summary>
            /// The list starts empty and is filled by InitCCManager.
            /// </summary>
            public ConditionCommandManager() {
                Commands = new List<ConditionCommand>();
            }
        }
        /// <summary>
        /// Класс обертка отдельной команды, выполняется только один раз, если условие истинно и команда не
        /// была выполнена до этого.
        /// </summary>
        public class ConditionCommand { // класс для работа со сторонними данными для того чтобы сохранить отображаемые данные на конфирмэйшн-странице
            /// <summary>
            /// Holds the closures for one step, and PacketCheck writes Result and the manager reads
            /// Sent and Success to build the progress texts.
            /// </summary>
            public Func<bool> Condition { get; set; } // условия для данных (например проверяется создаётся ли новый домен)
            public bool Sent { get; set; } // команда отправлена на сервер
            public Func<uint> Command { get; set; } // функция отправки команды (например функция RequestService.AddDomain)
            public int Result { get; set; } // результат ответа сервера (0 - ответа ещё нет, отрицательное значение - код ошибки)
            public string ErrorMessage { get; set; } // сообщение об ошибке выполнения команды
            public string Description { get; set; } // коментарий процесса работы с командой
            public Func<bool> Success { get; set; } // функция сравнения для проверки создания/делегирования
            public uint ReqId { get; set; } // идентификатор отправленного запроса
            public PacketWorkDelegate PacketWork { get; set; } // функция для работы с присланными сервером сведениями (наборка даннных присланных сервером в нужный вид для той команды которая была сохранена)
            /// <summary>
            /// Sends only if not yet sent, not already successful and the condition holds. Sent
            /// becomes true at once, so later passes never send the request again, even after an
            /// error.
            /// </summary>
            public void Invoke() {
                // Success is checked before Condition, so a step whose object already exists is
                // skipped even when its condition would be true.
                if (!Sent && !Success()) {
                    if (Condition()) {
                        ReqId = Command();
                        Sent = true;
                    }
                }
            }
        }
    }
}
