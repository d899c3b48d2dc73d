/*
 * Status bar control plus its view model. StatusBarVM exposes connection state, user and
 * role-based workstation names, a clock, connected server details and a mute toggle. It listens to
 * network status, response and configuration-saved events and raises PropertyChanged by hand for
 * values that are computed on read.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.ViewModels;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ReactiveUI;

namespace ArmCross.Views {

  public class StatusBarControl : UserControl {
    public StatusBarControl() {
      InitializeComponent();
    }

    private void InitializeComponent() {
      AvaloniaXamlLoader.Load(this);
    }
  }

  public class StatusBarVM : ViewModelBase {
    public string connectionMessage;
    public string armName;
    /// <summary>
    /// Plain property; ShowConnectionState raises Online and Offline itself after setting it.
    /// </summary>
    public bool Online { get; set; }

    public bool Offline => !Online;

    public string ConnectionMessage {
      get { return connectionMessage; }
      set { this.RaiseAndSetIfChanged(ref connectionMessage, value); }
    }

    public string UserName {
      get {
        // Falls back from the roles name to the cached user's name for that id, then to a
        // localized prefix followed by the id.
        return
          App.DataService.Roles.Name
          ?? App.CacheService.CacheController.GetUser(App.DataService.Roles.Id)?.Name
          ?? App.StringResourcesService["userWithSpace"] + App.DataService.Roles.Id;
      }
    }

    public string NowDateTime { get; set; }

    public bool ShowConnectedServerInfo => App.ConfigurationService.App_ShowConnectedServerInfo;

    public bool IsUpdateVisible => App.ServerOptionsService?.IsUpdate ?? false;

    public string ConnectedServer {
      get {
        // 1 is the main server and 2 the redundant one; any other value gives an empty string.
        switch (App.NetService.ConnectedServer) {
          case 1:
            return App.StringResourcesService["mainSever"];
          case 2:
            return App.StringResourcesService["redundantServer"];
        }

        return "";
      }
    }

    public string ConnectedServerIP{
      get {
        // Same mapping as ConnectedServer, to the configured primary and second addresses.
        switch (App.NetService.ConnectedServer) {
          case 1:
            return App.ConfigurationService.Net_PrimaryServerAddress;
          case 2:
            return App.ConfigurationService.Net_SecondServerAddress;
        }

        return "";
      }
    }

    public string ArmName {
      get { return armName; }
      set { this.RaiseAndSetIfChanged(ref armName, value); }
    }

    public Bitmap SoundIcon {
      get { return soundIcon; }
      set { this.RaiseAndSetIfChanged(ref soundIcon, value); }
    }

    public string SoundBtnTip {
      get { return soundBtnTip; }
      set { this.RaiseAndSetIfChanged(ref soundBtnTip, value); }
    }
    private Bitmap soundIcon;
    private string soundBtnTip;

    #region Costructor

    /// <summary>
    /// Shows the current status at once, then follows status changes; the role name, sound icon,
    /// tip and language code are set before configuration saves are followed.
    /// </summary>
    public StatusBarVM() {
      ShowConnectionState(App.NetService.CurrentNetStatus);
      App.NetService.ChangeNetStatus += NetService_ChangeNetStatus;
      ArmName = SolveArmName(App.DataService.Roles.Roles);
      SoundIcon = new Bitmap("Assets/Images/icon_audio16.png");
      SoundBtnTip = App.StringResourcesService["mute"];
      NowDateTime = "";
      // Ticks every second and shows local time minus App.TimeShift; NowDateTime is an auto
      // property, so its change is raised by hand.
      timeTimer = new DispatcherTimer();
      timeTimer.Interval = new TimeSpan(0, 0, 1);
      timeTimer.IsEnabled = true;
      timeTimer.Tick += (o, t) => {
        var dt = DateTime.Now - App.TimeShift;
        NowDateTime = dt.ToString();
        this.RaisePropertyChanged(nameof(NowDateTime));
      };
      timeTimer.Start();
      App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
      lang = App.ConfigurationService.Shell_LanguageCode;
      App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;
    }

    /// <summary>
    /// Server info visibility is refreshed on every save; localized strings are rebuilt only when
    /// the language code differs from the one last stored in lang.
    /// </summary>
    private void ConfigurationService_SavedConfiguration(object sender, string e) {
      this.RaisePropertyChanged(nameof(ShowConnectedServerInfo));
      if (lang != App.ConfigurationService.Shell_LanguageCode) {
        lang = App.ConfigurationService.Shell_LanguageCode;
        ArmName = SolveArmName(App.DataService.Roles.Roles);
        SetMuteTip();
        ShowConnectionState(App.NetService.CurrentNetStatus);
        this.RaisePropertyChanged(nameof(ConnectedServer));
      }
    }

    #endregion

    #region Private methods

    private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet) {
      // An OPERATORS response re-raises UserName so its cache fallback is read again.
      if (response.Query == "OPERATORS") {
        this.RaisePropertyChanged(nameof(UserName));
      }
    }

    /// <summary>
    /// Flags are tested from the highest role to the lowest and the first match wins; for example,
    /// SuperAdmin with Operator gives the server admin name, and no matching flag gives an empty
    /// string.
    /// </summary>
    private string SolveArmName(RolesEnum roles) {
      if (roles.HasFlag(RolesEnum.SuperAdmin)) {
        return App.StringResourcesService["serverAdminArm"];
      }
      else if (roles.HasFlag(RolesEnum.OrgAdmin)) {
        return App.StringResourcesService["orgAdminArm"];
      }
      else if (roles.HasFlag(RolesEnum.DomainAdmin)) {
        return App.StringResourcesService["domainAdminArm"];
      }
      else if (roles.HasFlag(RolesEnum.NotDomainEngineer)) {
        return App.StringResourcesService["orgEngineerArm"];
      }
      else if (roles.HasFlag(RolesEnum.Engineer)) {
        return App.StringResourcesService["domainEngineerArm"];
      }
      else if (roles.HasFlag(RolesEnum.Officer)) {
        return App.StringResourcesService["oficerArm"];
      }
      else if (roles.HasFlag(RolesEnum.CrmAdmin)) {
        return App.StringResourcesService["bksOperatorArm"];
      }
      else if (roles.HasFlag(RolesEnum.Operator)) {
        return App.StringResourcesService["operatorArm"];
      }
      else return "";
    }

    private void ShowConnectionState(Services.NetService.NetStatus status) {
      // Any positive status counts as online; zero and negative values pick a message for a lost
      // or missing connection.
      if (status > 0) { // редунданстный коннект может быть прежде основного
        Online = true;
        ConnectionMessage = App.StringResourcesService["serverConnected"];
      }
      else {
        Online = false;
        switch (status) {
          case Services.NetService.NetStatus.ErrorConnectionSocketException:
            ConnectionMessage = App.StringResourcesService["connectionLost"];
            break;
          case Services.NetService.NetStatus.ErrorConnectionReasonPing:
            ConnectionMessage = App.StringResourcesService["serverConnectionLost"];
            break;
          default:
            ConnectionMessage = App.StringResourcesService["noServerConnection"];
            break;
        }
      }
      this.RaisePropertyChanged(nameof(Online));
      this.RaisePropertyChanged(nameof(Offline));
      this.RaisePropertyChanged(nameof(ConnectionMessage));
    }

    private void NetService_ChangeNetStatus(Services.NetService.NetStatus status, string message = null) {
      ShowConnectionState(status);
      // Server name and address are re-raised only when showing them is enabled.
      if (App.ConfigurationService.App_ShowConnectedServerInfo) {
        this.RaisePropertyChanged(nameof(ConnectedServer));
        this.RaisePropertyChanged(nameof(ConnectedServerIP));
      }
    }

    private void SetMuteTip() {
      // The tip names the action the button would take, so it says unmute while muted.
      if (App.SoundService.Muted) SoundBtnTip = App.StringResourcesService["unmute"];
      else SoundBtnTip = App.StringResourcesService["mute"];
    }
    /// <summary>
    /// Language code seen at the last check, used to detect a language switch on save.
    /// </summary>
    private string lang;

    /// <summary>
    /// Flips SoundService.Muted, swaps the icon to match the new state, then updates the tip.
    /// </summary>
    public void MuteChange() {
      if (App.SoundService.Muted) {
        App.SoundService.Muted = false;
        SoundIcon = new Bitmap("Assets/Images/icon_audio16.png");
      }
      else {
        App.SoundService.Muted = true;
        SoundIcon = new Bitmap("Assets/Images/icon_audio_mute16.png");
      }
      SetMuteTip();
    }
    #endregion

    private DispatcherTimer timeTimer;

    #region Destructor
    ~StatusBarVM() {
      App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
    }
    #endregion
  }

}
