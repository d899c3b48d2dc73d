/*
 * View model for a window that creates, edits or shows one user account. It keeps a UserModel and
 * exposes one bool property per RolesEnum flag, and some role setters switch other roles off. The
 * constructors pick the mode (new user, edit or view, with or without gbr) and call Init. Init
 * reads the signed-in operator's roles from App.DataService.Roles, subscribes to response events,
 * queues loading of organizations and domains, and wires CanSave. Save checks the fields and sends
 * a request; the result comes back in ResponseService_AfterResponseHandled, which shows it and
 * calls Close, and Close detaches the handler through Dispose.
 */
using ArmCross.Models;
using ArmCross.Models.OrganizationModel;
using ArmCross.Models.PhoneMaskModel;
using ArmCross.Services;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Utils.StringHelper;
using ArmCross.Views;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using Avalonia;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// IDisposable is here only to remove the AfterResponseHandled subscription that Init adds, so
    /// an instance that is never closed or disposed stays attached to App.ResponseService.
    /// </summary>
    public class UserCreatorViewModel : ViewModelBase, IDisposable
    {
        private UserCreatorView ui;

        /// <summary>
        /// Before storing the view, the setter recomputes IsSquadDEnabled from the Officer flag and
        /// IsDomainUser. It reads User, which both constructors assign before a view can be set.
        /// The stored view is passed as the owner to every MB.Show call.
        /// </summary>
        public UserCreatorView userCreatorView
        {
            get => ui;
            set
            {
                if (User.Roles.HasFlag(RolesEnum.Officer) && IsDomainUser)
                    IsSquadDEnabled = true;
                else IsSquadDEnabled = false;
                this.RaiseAndSetIfChanged(ref ui, value);
            }
        }

        /// <summary>
        /// Read from App.DataService on every access; this class keeps no phone mask state of its
        /// own.
        /// </summary>
        public PhoneMasksCollectionModel PhoneMasks => App.DataService.PhoneMasks;

        public IReactiveCommand SaveUserCommand { get; set; }

        private string title;
        public string Title { get => title; set => this.RaiseAndSetIfChanged(ref title, value); }

        private string password;
        public string Password { get => password; set => this.RaiseAndSetIfChanged(ref password, value); }

        private bool hasSuperAdmin;
        /// <summary>
        /// All role properties below follow one pattern. The getter rebuilds its backing field from
        /// User.Roles on every read, so the flag is the real state. The setter adds the flag with
        /// |= or flips it with ^=, so a false value clears the flag only when it is currently set.
        /// </summary>
        public bool HasSuperAdmin
        {
            get => hasSuperAdmin = User.Roles.HasFlag(RolesEnum.SuperAdmin);
            set
            {
                if (value)
                    User.Roles |= RolesEnum.SuperAdmin;
                else User.Roles ^= RolesEnum.SuperAdmin;
                hasSuperAdmin = value;
            }
        }

        private bool hasSuperBKS;
        /// <summary>
        /// The property and its flag differ in name: HasSuperBKS drives RolesEnum.SuperIXTEREN.
        /// </summary>
        public bool HasSuperBKS
        {
            get => hasSuperBKS = User.Roles.HasFlag(RolesEnum.SuperIXTEREN);
            set
            {
                if (value)
                    User.Roles |= RolesEnum.SuperIXTEREN;
                else User.Roles ^= RolesEnum.SuperIXTEREN;
                this.RaiseAndSetIfChanged(ref hasSuperBKS, value);
            }
        }

        private bool hasOrgAdmin;
        public bool HasOrgAdmin
        {
            get => hasOrgAdmin = User.Roles.HasFlag(RolesEnum.OrgAdmin);
            set
            {
                if (value)
                    User.Roles |= RolesEnum.OrgAdmin;
                else User.Roles ^= RolesEnum.OrgAdmin;
                this.RaiseAndSetIfChanged(ref hasOrgAdmin, value);
            }
        }

        private bool hasCrmAdmin;
        public bool HasCrmAdmin
        {
            get => hasCrmAdmin = User.Roles.HasFlag(RolesEnum.CrmAdmin);
            set
            {
                if (value)
                    User.Roles |= RolesEnum.CrmAdmin;
                else User.Roles ^= RolesEnum.CrmAdmin;
                this.RaiseAndSetIfChanged(ref hasCrmAdmin, value);
            }
        }

        private bool hasLawyer;
        public bool HasLawyer
        {
            get => hasLawyer = User.Roles.HasFlag(RolesEnum.Lawyer);
            set
            {
                if (value)
                    User.Roles |= RolesEnum.Lawyer;
                else User.Roles ^= RolesEnum.Lawyer;
                this.RaiseAndSetIfChanged(ref hasLawyer, value);
            }
        }

        private bool hasNotDomainEngineer;
        public bool HasNotDomainEngineer
        {
            get => hasNotDomainEngineer = User.Roles.HasFlag(RolesEnum.NotDomainEngineer);
            set
            {
                if (value)
                    User.Roles |= RolesEnum.NotDomainEngineer;
                else User.Roles ^= RolesEnum.NotDomainEngineer;
                this.RaiseAndSetIfChanged(ref hasNotDomainEngineer, value);
            }
        }

        private bool hasLawyerDom;
        public bool HasLawyerDom
        {
            // Turning this role on first drops Trinket. On and off both drop PoliceSquad, because
            // that check sits after the if/else.
            get => hasLawyerDom = User.Roles.HasFlag(RolesEnum.LawyerDom);
            set
            {
                if (value)
                {
                    if (HasTrinket)
                        HasTrinket = false;
                    User.Roles |= RolesEnum.LawyerDom;
                }
                else User.Roles ^= RolesEnum.LawyerDom;
                if (HasPoliceSquad)
                    HasPoliceSquad = false;
                this.RaiseAndSetIfChanged(ref hasLawyerDom, value);
            }
        }

        private bool hasAccountant;
        public bool HasAccountant
        {
            get => hasAccountant = User.Roles.HasFlag(RolesEnum.Accountant);
            set
            {
                if (value)
                    User.Roles |= RolesEnum.Accountant;
                else User.Roles ^= RolesEnum.Accountant;
                this.RaiseAndSetIfChanged(ref hasAccountant, value);
            }
        }

        private bool hasDomainAdmin;
        /// <summary>
        /// Same pattern as HasLawyerDom: on clears Trinket, and any change clears PoliceSquad.
        /// </summary>
        public bool HasDomainAdmin
        {
            get => hasDomainAdmin = User.Roles.HasFlag(RolesEnum.DomainAdmin);
            set
            {
                if (value)
                {
                    if (HasTrinket)
                        HasTrinket = false;
                    User.Roles |= RolesEnum.DomainAdmin;
                }
                else User.Roles ^= RolesEnum.DomainAdmin;
                if (HasPoliceSquad)
                    HasPoliceSquad = false;
                this.RaiseAndSetIfChanged(ref hasDomainAdmin, value);
            }
        }

        private bool hasOfficer;
        /// <summary>
        /// Officer also controls the squad dispatcher option. On enables it for domain users; off
        /// removes SquadDispatcher and disables the option, so a dispatcher cannot stay without
        /// Officer.
        /// </summary>
        public bool HasOfficer
        {
            get => hasOfficer = User.Roles.HasFlag(RolesEnum.Officer);
            set
            {
                if (value)
                {
                    if (HasTrinket)
                        HasTrinket = false;
                    User.Roles |= RolesEnum.Officer;
                    if (IsDomainUser)
                        IsSquadDEnabled = true;
                }
                else
                {
                    // This guard keeps ^= from setting Officer when it was already clear, so
                    // setting false is harmless in both states.
                    if (User.Roles.HasFlag(RolesEnum.Officer))
                        User.Roles ^= RolesEnum.Officer;
                    if (HasSquadDispatcher)
                        HasSquadDispatcher = false;
                    IsSquadDEnabled = false;
                }
                if (HasPoliceSquad)
                    HasPoliceSquad = false;
                this.RaiseAndSetIfChanged(ref hasOfficer, value);
            }
        }

        private bool hasOperator;
        /// <summary>
        /// Unlike most roles, Operator drops Trinket when it is turned off, not on. HasTrinket
        /// turns Operator and HozOrgan on, so removing either one also removes Trinket.
        /// </summary>
        public bool HasOperator
        {
            get => hasOperator = User.Roles.HasFlag(RolesEnum.Operator);
            set
            {
                if (value)
                {
                    User.Roles |= RolesEnum.Operator;

                }
                else
                {
                    if (HasTrinket)
                        HasTrinket = false;
                    User.Roles ^= RolesEnum.Operator;
                }
                if (HasPoliceSquad)
                    HasPoliceSquad = false;
                this.RaiseAndSetIfChanged(ref hasOperator, value);
            }
        }

        private bool hasEngineer;
        public bool HasEngineer
        {
            get => hasEngineer = User.Roles.HasFlag(RolesEnum.Engineer);
            set
            {
                if (value)
                {
                    if (HasTrinket)
                        HasTrinket = false;
                    User.Roles |= RolesEnum.Engineer;
                }
                else User.Roles ^= RolesEnum.Engineer;
                if (HasPoliceSquad)
                    HasPoliceSquad = false;
                this.RaiseAndSetIfChanged(ref hasEngineer, value);
            }
        }

        private bool hasHozOrgan;
        /// <summary>
        /// Same rule as HasOperator: HozOrgan belongs to the Trinket set, so turning it off clears
        /// Trinket.
        /// </summary>
        public bool HasHozOrgan
        {
            get => hasHozOrgan = User.Roles.HasFlag(RolesEnum.HozOrgan);
            set
            {
                if (value)
                {
                    User.Roles |= RolesEnum.HozOrgan;
                }
                else
                {
                    if (HasTrinket)
                        HasTrinket = false;
                    User.Roles ^= RolesEnum.HozOrgan;
                }
                if (HasPoliceSquad)
                    HasPoliceSquad = false;
                this.RaiseAndSetIfChanged(ref hasHozOrgan, value);
            }
        }

        private bool hasPoliceSquad;
        /// <summary>
        /// PoliceSquad excludes the other roles. Turning it on runs UncheckAll first; the flag is
        /// not yet set then, so UncheckDomain does not call back into this setter. Example: Roles =
        /// Officer|Engineer, set true, and Roles becomes PoliceSquad alone, or PoliceSquad|OrgAdmin
        /// when the operator is a super admin.
        /// </summary>
        public bool HasPoliceSquad
        {
            get => hasPoliceSquad = User.Roles.HasFlag(RolesEnum.PoliceSquad);
            set
            {
                if (value)
                {
                    UncheckAll();
                    User.Roles |= RolesEnum.PoliceSquad;
                }
                else User.Roles ^= RolesEnum.PoliceSquad;
                this.RaiseAndSetIfChanged(ref hasPoliceSquad, value);
            }
        }

        private bool hasSquadDispatcher;
        public bool HasSquadDispatcher
        {
            get => hasSquadDispatcher = User.Roles.HasFlag(RolesEnum.SquadDispatcher);
            set
            {
                if (value)
                {
                    if (HasTrinket)
                        HasTrinket = false;
                    User.Roles |= RolesEnum.SquadDispatcher;
                }
                else User.Roles ^= RolesEnum.SquadDispatcher;
                if (HasPoliceSquad)
                    HasPoliceSquad = false;
                this.RaiseAndSetIfChanged(ref hasSquadDispatcher, value);
            }
        }

        private bool hasTrinket;
        /// <summary>
        /// Turning Trinket on clears every role, then turns Operator and HozOrgan on, then adds
        /// Trinket. Clearing must come first, or UncheckAll would remove the two companion roles
        /// again. Example: Roles = Engineer becomes Operator|HozOrgan|Trinket.
        /// </summary>
        public bool HasTrinket
        {
            get => hasTrinket = User.Roles.HasFlag(RolesEnum.Trinket);
            set
            {
                if (value)
                {
                    UncheckAll();
                    HasOperator = true;
                    HasHozOrgan = true;
                    User.Roles |= RolesEnum.Trinket;
                }
                else User.Roles ^= RolesEnum.Trinket;
                if (HasPoliceSquad)
                    HasPoliceSquad = false;
                this.RaiseAndSetIfChanged(ref hasTrinket, value);
            }
        }

        private bool isMP;

        /// <summary>
        /// Plain flag with no role logic of its own; ToggleMP reads it to decide which way to go,
        /// and CheckMP writes it.
        /// </summary>
        public bool IsMP { get => isMP; set => this.RaiseAndSetIfChanged(ref isMP, value); }

        private bool isDomainUser;
        /// <summary>
        /// Gives IsSquadDEnabled the same rule as the view setter and HasOfficer: true only when
        /// the user is a domain user and has Officer.
        /// </summary>
        public bool IsDomainUser
        {
            get => isDomainUser;
            set
            {
                if (value && HasOfficer)
                    IsSquadDEnabled = true;
                else IsSquadDEnabled = false;
                this.RaiseAndSetIfChanged(ref isDomainUser, value);
            }
        }

        private bool isNotDomainUser;
        /// <summary>
        /// The change is raised before the side effects run. Setting it true clears SelectedDomain,
        /// which resets User.DomainId to 0, and clears IsMP. It is not tied to IsDomainUser, so the
        /// constructors set both.
        /// </summary>
        public bool IsNotDomainUser
        {
            get => isNotDomainUser;
            set
            {
                this.RaiseAndSetIfChanged(ref isNotDomainUser, value);
                if (value)
                {
                    SelectedDomain = null;
                    IsMP = false;
                }
            }
        }

        private bool isSquadDEnabled;

        public bool IsSquadDEnabled { get => isSquadDEnabled; set => this.RaiseAndSetIfChanged(ref isSquadDEnabled, value); }

        private UserModel user;

        /// <summary>
        /// Only the constructors replace User. The edit constructor stores the result of
        /// user.Clone(), and all role and selection setters write into that object.
        /// </summary>
        public UserModel User
        {
            get => user;
            private set
            {
                this.RaiseAndSetIfChanged(ref user, value);
            }
        }

        public bool Edit { get; set; }
        public bool RolesEdit { get; set; }

        private bool canSave;
        public bool CanSave { get => canSave; private set => this.RaiseAndSetIfChanged(ref canSave, value); }

        public bool NotEdit { get; set; } = false;
        public bool Self { get; set; } = false;

        /// <summary>
        /// Set after a request is sent by Save; the CanSave pipeline in Init reads it.
        /// </summary>
        private bool isSended = false;

        private ObservableCollection<DomainModel> domains;
        public ObservableCollection<DomainModel> Domains
        {
            get => domains;
            set => this.RaiseAndSetIfChanged(ref domains, value);
        }

        private ObservableCollection<OrganizationModel> organizations;
        public ObservableCollection<OrganizationModel> Organizations
        {
            get => organizations;
            set => this.RaiseAndSetIfChanged(ref organizations, value);
        }

        private DomainModel selectedDomain;
        public DomainModel SelectedDomain
        {
            get => selectedDomain;
            set
            {
                // A null domain is stored as DomainId 0, the value the edit constructor reads as
                // "not a domain user".
                User.DomainId = value == null ? 0 : value.Id;
                this.RaiseAndSetIfChanged(ref selectedDomain, value);
            }
        }

        private OrganizationModel selectedOrganization;
        public OrganizationModel SelectedOrganization
        {
            get => selectedOrganization;
            set
            {
                // A null organization leaves User.OrgId unchanged, unlike SelectedDomain.
                if (value != null)
                    User.OrgId = value.Id;
                this.RaiseAndSetIfChanged(ref selectedOrganization, value);
            }
        }

        /// <summary>
        /// These flags describe the signed-in operator, not the edited user; Init sets them from
        /// App.DataService.Roles.
        /// </summary>
        public bool IsSuperAdmin { get; set; }
        public bool IsOrgAdmin { get; set; }
        public bool IsDomainAdmin { get; set; }
        public bool IsGbrManager { get; set; }
        public bool IsNotAdmin { get; set; }
        public bool ShowDomainRoles { get; set; }
        public bool ShowForAdmin { get; set; }
        public bool ShowPassword { get; set; }
        public int MinHeight { get; set; }
        public bool CanResize { get; set; }
        private ulong phoneNum;
        /// <summary>
        /// Save checks this number's decimal length before copying it into User.Phone.
        /// </summary>
        public ulong PhoneNum { get => phoneNum; set => this.RaiseAndSetIfChanged(ref phoneNum, value); }
        private string phoneNumStr;
        public string PhoneNumStr { get => phoneNumStr; set => this.RaiseAndSetIfChanged(ref phoneNumStr, value); }
        private bool newUser;
        private bool gbr;

        /// <summary>
        /// Constructor for a new user. Init must run before the IsDomainAdmin, IsGbrManager and
        /// ShowForAdmin reads below, since it sets them. A super admin creates a non-domain user
        /// with OrgAdmin preset; any other operator gives the user their own OrgId and makes it a
        /// domain user.
        /// </summary>
        public UserCreatorViewModel(bool gbr = false)
        {
            this.gbr = gbr;
            Edit = true;
            NotEdit = !Edit;
            User = new UserModel();
            Init();
            Self = false;
            newUser = true;
            RolesEdit = !gbr;
            User.Active = true;
            ShowPassword = ShowForAdmin;
            // In gbr mode the operator may be a Gbr manager, so the domain comes from the
            // operator's own roles.
            if (IsDomainAdmin || IsGbrManager)
                User.DomainId = App.DataService.Roles.DomainId;
            if (IsOrgAdmin || IsDomainAdmin || IsGbrManager)
                User.OrgId = App.DataService.Roles.OrgId;

            if (IsSuperAdmin)
            {
                IsDomainUser = false;
                User.Roles |= RolesEnum.OrgAdmin;
            }
            else
            {
                User.OrgId = App.DataService.Roles.OrgId;
                IsDomainUser = true;
            }
            // For the super admin path this is true, which runs the IsNotDomainUser setter and
            // leaves DomainId at 0.
            IsNotDomainUser = !IsDomainUser;
            // gbr mode adds PoliceSquad and copies the operator's domain and organization,
            // overriding the values set above.
            if (gbr)
            {
                User.Roles |= RolesEnum.PoliceSquad;
                User.DomainId = App.DataService.Roles.DomainId;
                User.OrgId = App.DataService.Roles.OrgId;
                Title = App.StringResourcesService["psCreation"];
            }
            else Title = App.StringResourcesService["userCreation"];
        }

        /// <summary>
        /// Constructor for editing or viewing. IsDomainUser comes from DomainId before Init runs,
        /// so the queued domain lookup in Init sees it. Self is true when the operator edits their
        /// own account, and then RolesEdit is false. PhoneNumStr holds the phone number as a
        /// decimal string.
        /// </summary>
        public UserCreatorViewModel(UserModel user, bool edit, bool gbr = false)
        {
            this.gbr = gbr;
            Edit = edit;
            User = user.Clone() as UserModel;
            NotEdit = !Edit;
            IsDomainUser = User.DomainId != 0;
            IsNotDomainUser = !IsDomainUser;
            Init();
            Self = App.DataService.Roles.Id == user.Id;
            RolesEdit = Edit && !Self;
            newUser = false;
            PhoneNum = user.Phone;
            PhoneNumStr = PhoneNum.ToString();
            if (Edit)
            {
                if (gbr)
                    Title = App.StringResourcesService["psEditing"];
                else Title = App.StringResourcesService["userEditing"];
                ShowPassword = ShowForAdmin;
            }
            else
            {
                if (gbr)
                    Title = App.StringResourcesService["psViewing"];
                else Title = App.StringResourcesService["userViewing"];
                ShowPassword = false;
            }
        }

        /// <summary>
        /// Two branches. In gbr mode, an operator with Officer or SquadDispatcher becomes a Gbr
        /// manager. Otherwise the admin flags follow the operator's roles. Example: DomainAdmin
        /// only gives ShowForAdmin, CanResize, MinHeight 545 and ShowDomainRoles; Lawyer only gives
        /// IsNotAdmin, MinHeight 250 and ShowDomainRoles; SuperAdmin only hides the domain roles.
        /// </summary>
        private void Init()
        {
            if (gbr && (App.DataService.Roles.Roles.HasFlag(RolesEnum.Officer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.SquadDispatcher)))
            {
                IsGbrManager = true;
                IsNotAdmin = true;
                CanResize = false;
                ShowDomainRoles = false;
                ShowForAdmin = true;
            }
            else
            {
                if (App.DataService.Roles.Roles.HasFlag(RolesEnum.SuperAdmin))
                    IsSuperAdmin = true;
                if (App.DataService.Roles.Roles.HasFlag(RolesEnum.OrgAdmin))
                    IsOrgAdmin = true;
                if (App.DataService.Roles.Roles.HasFlag(RolesEnum.DomainAdmin))
                    IsDomainAdmin = true;
                if (!IsSuperAdmin && !IsOrgAdmin && !IsDomainAdmin)
                {
                    IsNotAdmin = true;
                    CanResize = false;
                    ShowForAdmin = false;
                    MinHeight = 250;
                }
                else
                {
                    ShowForAdmin = true;
                    CanResize = true;
                    MinHeight = 545;
                }
                ShowDomainRoles = IsNotAdmin || IsDomainAdmin;
            }

            // Each instance adds its own handler here; Dispose removes it.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

            // The cache read runs inside the queued action, and the collection updates go through
            // App.ShellService. Selection happens after each collection is replaced, so the lookup
            // searches the new list. If no domain matches, SelectedDomain becomes null and
            // DomainId is reset to 0; if no organization matches, OrgId is kept.
            App.CacheService.CacheController.AddAction(() =>
            {
                if (IsSuperAdmin)
                {
                    OrganizationModel[] orgs = App.CacheService.CacheController.GetOrganizations();
                    App.ShellService.AddAction(() =>
                    {
                        Organizations = new ObservableCollection<OrganizationModel>(orgs);
                        if (User != null)
                            SelectedOrganization = Organizations.FirstOrDefault(o => o.Id == User.OrgId);
                    });
                }
                if (IsOrgAdmin)
                {
                    DomainModel[] doms = App.CacheService.CacheController.GetDomains();
                    App.ShellService.AddAction(() =>
                    {
                        Domains = new ObservableCollection<DomainModel>(doms);
                        if (User != null && IsDomainUser)
                            SelectedDomain = Domains.FirstOrDefault(d => d.Id == User.DomainId);
                    });
                }
            });

            // CanSave is true while nothing has been sent and the user's name is not blank.
            var canSave = this.WhenAnyValue(x => x.isSended, x => x.user.Name, (sended, userName)
                => !sended && !string.IsNullOrWhiteSpace(userName)
            );

            canSave.Subscribe(x => CanSave = x);
        }

        /// <summary>
        /// Only "OPERATOR_SET" responses are handled. A negative Result is a failure: the message
        /// uses the added or edited wording according to newUser and the window stays open. On
        /// success the dialog is awaited and then Close runs. Any exception is logged, not
        /// rethrown.
        /// </summary>
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    case "OPERATOR_SET":
                        if (response.Result < 0)
                        {
                            if (newUser)
                                App.ShellService.AddAction(() =>
                                    MB.Show($"{App.StringResourcesService["userNotAdded"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}",
                                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, userCreatorView));
                            else App.ShellService.AddAction(() =>
                                 MB.Show($"{App.StringResourcesService["userNotEdited"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}",
                                 App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, userCreatorView));
                            break;
                        }

                        if (newUser)
                        {
                            // Close waits until the dialog finishes, so the window stays open
                            // while it is shown.
                            App.ShellService.AddAction(async () =>
                            {
                                await MB.Show(App.StringResourcesService["userAdded"],
                                    App.StringResourcesService["successfully"],
                                    MessageBoxButton.OK, MessageBoxImage.Information, userCreatorView);
                                Close();
                            });
                            break;
                        }
                        App.ShellService.AddAction(async () =>
                        {
                            await MB.Show(App.StringResourcesService["userEdited"],
                                App.StringResourcesService["successfully"],
                                MessageBoxButton.OK, MessageBoxImage.Information, userCreatorView);
                            Close();
                        });
                        break;
                }
            }
            catch (Exception e)
            {
                App.LogService.Print(e);
            }
        }

        /// <summary>
        /// IsMP is true only for the exact set: six roles on and PoliceSquad, SquadDispatcher and
        /// Trinket off. Roles outside the domain set are not checked.
        /// </summary>
        private void CheckMP()
        {
            if (HasDomainAdmin && HasOperator && HasEngineer && HasLawyerDom && HasOfficer && HasHozOrgan && !HasPoliceSquad && !HasSquadDispatcher && !HasTrinket)
                IsMP = true;
            else IsMP = false;
        }

        /// <summary>
        /// When IsMP is true, every role is cleared and the six roles of the set are turned on.
        /// When it is false, the six are cleared only if the current roles match that set exactly,
        /// so roles changed by hand after the set was applied are left as they are.
        /// </summary>
        public void ToggleMP()
        {
            if (IsMP)
            {
                UncheckAll();
                HasDomainAdmin = true;
                HasOperator = true;
                HasEngineer = true;
                HasLawyerDom = true;
                HasOfficer = true;
                HasHozOrgan = true;
            }
            else
            {
                if (HasDomainAdmin && HasOperator && HasEngineer && HasLawyerDom && HasOfficer && HasHozOrgan && !HasPoliceSquad && !HasSquadDispatcher && !HasTrinket)
                {
                    HasDomainAdmin = false;
                    HasOperator = false;
                    HasEngineer = false;
                    HasLawyerDom = false;
                    HasOfficer = false;
                    HasHozOrgan = false;
                }
            }
        }

        /// <summary>
        /// Clears every role through its property setter, so the side effects of each setter also
        /// run.
        /// </summary>
        private void UncheckAll()
        {
            UncheckNotDomain();
            UncheckDomain();
        }
        private void UncheckNotDomain()
        {
            if (HasSuperAdmin)
                HasSuperAdmin = false;
            if (HasSuperBKS)
                HasSuperBKS = false;
            // OrgAdmin stays when the operator is a super admin, matching the new-user
            // constructor, which presets it in that case.
            if (HasOrgAdmin && !IsSuperAdmin)
                HasOrgAdmin = false;
            if (HasCrmAdmin)
                HasCrmAdmin = false;
            if (HasLawyer)
                HasLawyer = false;
            if (HasNotDomainEngineer)
                HasNotDomainEngineer = false;
            if (HasAccountant)
                HasAccountant = false;
        }
        /// <summary>
        /// Each setter call is guarded by its getter because the setters flip flags with ^=; an
        /// unguarded false would set a flag that was clear.
        /// </summary>
        private void UncheckDomain()
        {
            if (HasTrinket)
                HasTrinket = false;
            if (HasSquadDispatcher)
                HasSquadDispatcher = false;
            if (HasPoliceSquad)
                HasPoliceSquad = false;
            if (HasDomainAdmin)
                HasDomainAdmin = false;
            if (HasOfficer)
                HasOfficer = false;
            if (HasOperator)
                HasOperator = false;
            if (HasEngineer)
                HasEngineer = false;
            if (HasHozOrgan)
                HasHozOrgan = false;
            if (HasLawyerDom)
                HasLawyerDom = false;
        }

        /// <summary>
        /// Checks run in order, and the first failure shows its resource string and returns. The
        /// login needs at least 3 characters and no spaces. A password is required only for a new
        /// user. A super admin must choose an organization.
        /// </summary>
        public void Save()
        {
            if (string.IsNullOrWhiteSpace(User.Login) || User.Login.Length < 3)
            {
                MB.Show(App.StringResourcesService["incorrectUserLogin"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, userCreatorView);
                return;
            }
            if (User.Login.Contains(' '))
            {
                MB.Show(App.StringResourcesService["spacesUserLogin"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, userCreatorView);
                return;
            }
            if ((string.IsNullOrWhiteSpace(Password) || Password.Length < 3) && newUser)
            {
                MB.Show(App.StringResourcesService["incorrectUserPassword"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, userCreatorView);
                return;
            }
            if (IsSuperAdmin && SelectedOrganization == null)
            {
                MB.Show(App.StringResourcesService["selectOrganization"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, userCreatorView);
                return;
            }

            // The password is hashed only when it was typed, so editing with an empty field keeps
            // User.Password as it was. The hash is written before the phone check below.
            if (!string.IsNullOrWhiteSpace(Password))
            {
                User.Password = StringHelper.ToMD5Hash(Password);
            }
            // Length is counted in decimal digits: 1234 gives "1234", 4 characters, and is
            // rejected; 12345 passes; 0 gives "0" and is rejected.
            if (PhoneNum.ToString().Length < 5)
            {
                MB.Show(App.StringResourcesService["phoneNumberTooShort"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, userCreatorView);
                return;
            }
            User.Phone = PhoneNum;

            // A domain user must have a domain unless the operator is a domain admin or Gbr
            // manager; in those cases the constructor copied the operator's DomainId.
            if (IsDomainUser)
            {
                if (!IsDomainAdmin && !IsGbrManager)
                {
                    if (SelectedDomain == null)
                    {
                        MB.Show(App.StringResourcesService["selectDomainForDomUser"],
                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, userCreatorView);
                        return;
                    }
                }
            }
            // Nothing is sent while Roles is 0. Editing in gbr mode calls EditGBR with fields of
            // the same object that User returns. New users and every other case call AddUser.
            // isSended is set after either request.
            if (User.Roles != 0)
            {
                if (Edit && gbr && !newUser)
                    App.RequestService.EditGBR(user.Id, user.Name, user.Login, user.Phone, user.Contacts, user.Active, user.Password);
                else App.RequestService.AddUser(User);
                isSended = true;
            }
            else MB.Show(App.StringResourcesService["selectRole"],
                       App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, userCreatorView);
        }

        /// <summary>
        /// Dispose runs first, so no later response reaches this instance; the view is closed only
        /// if one was assigned.
        /// </summary>
        public void Close()
        {
            Dispose();
            userCreatorView?.Close();
        }

        /// <summary>
        /// Removes the handler added by Init; this is the only cleanup this class does.
        /// </summary>
        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
