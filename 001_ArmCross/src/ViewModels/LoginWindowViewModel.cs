/*
 * Drives the login window: it checks the entered credentials, starts authentication, and turns the
 * resulting network status into either the preloader or an error message. The constructor
 * subscribes to net status, configuration-saved and cache-clearing events. It then builds the
 * language list from the string resource files and restores remembered credentials. Login goes
 * through SaveAuth, ConfigFileLog and then NetService.Auth, and the answer comes back later
 * through ChangeNetStatus. Changes to window controls are mostly queued through
 * ShellService.AddAction, and the view is reached by casting UserControl to LoginWindow.
 */
using ArmCross.Services.ConfigurationService.ISavers;
using ArmCross.Utils.StringHelper;
using ArmCross.Views;
using Avalonia.Controls;
using Avalonia.Media;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;

namespace ArmCross.ViewModels
{
    public class LoginWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds the timer that blanks the option title two seconds after a cache-clearing result;
        /// each new result replaces the reference.
        /// </summary>
        private Timer cacheClearingMessageTimer;
        public ArmCross.Services.ConfigurationService.ConfigurationService Config => App.ConfigurationService;

        public Models.ConfigurationsModel Configuration { get; set; }
        public bool RememberMe { get; set; }
        /// <summary>
        /// The language dictionary is loaded before selectedLanguage is resolved, because the
        /// lookup needs it. The backing field is assigned directly, so the setter's config save is
        /// not triggered during construction.
        /// </summary>
        public LoginWindowViewModel()
        {
            App.NetService.ChangeNetStatus += NetService_OnChangeNetStatus;
            App.ConfigurationService.SavedConfiguration += SavedConfigurationHandler;
            App.CacheService.CacheController.CasheClearingResultartion += CacheController_CasheClearingResultartion;

            LoadLocalizationInfo();
            if (LangDict.Count > 0)
            {
                if (Config.Shell_LanguageCode != null)
                {
                    if (!LangDict.TryGetValue(Config.Shell_LanguageCode, out selectedLanguage))
                        selectedLanguage = null;
                }
                else
                {
                    // With no stored language code, the "ru" entry is preferred when its resource
                    // file exists.
                    if (LangDict.TryGetValue("ru", out selectedLanguage))
                        selectedLanguage = LangDict["ru"];
                    else
                        selectedLanguage = null;
                }
            }

            App.LogService.Print("CrossArm version: " + App.AppInfoService.Version.ToString());

            // Remembered credentials are restored only when both name and password are stored, and
            // RememberMe is then checked so the next login keeps them.
            if (Config.Login_Name != null && Config.Login_Password != null)
            {
                LoginText = Config.Login_Name;
                PasswText = Config.Login_Password;
                RememberMe = true;
            }
        }

        /// <summary>
        /// Runs as a queued shell action. It shows a localized success or failure text, then starts
        /// a 2000 ms timer whose Elapsed callback queues a second action to blank the text, since
        /// Elapsed does not run inside the first action.
        /// </summary>
        private void CacheController_CasheClearingResultartion(object? sender, Utils.CacheController.Result e)
        {
            App.ShellService.AddAction(() =>
            {
                LoginWindow loginWindow = (LoginWindow)UserControl;
                TextBlock optionTitle = loginWindow.FindControl<TextBlock>("optionTitle");
                if (e == Utils.CacheController.Result.Success)
                    optionTitle.Text = App.StringResourcesService["cacheCleared"];
                else
                    optionTitle.Text = App.StringResourcesService["cacheNotCleared"];
                this.cacheClearingMessageTimer = new Timer(2000);
                this.cacheClearingMessageTimer.Elapsed += delegate (object? s, ElapsedEventArgs ee) { App.ShellService.AddAction(() => { optionTitle.Text = ""; }); };
                this.cacheClearingMessageTimer.Start();
            });
        }

        /// <summary>
        /// Removes the net status and configuration-saved subscriptions when the object is
        /// finalized.
        /// </summary>
        ~LoginWindowViewModel()
        {
            App.NetService.ChangeNetStatus -= NetService_OnChangeNetStatus;
            App.ConfigurationService.SavedConfiguration -= SavedConfigurationHandler;
        }
        /// <summary>
        /// Shows the localized saved message and queues clearing of the text after 2000 ms.
        /// </summary>
        private void SavedConfigurationHandler(object? sender, string e)
        {
            LoginWindow loginWindow = (LoginWindow)UserControl;
            TextBlock optionTitle = loginWindow.FindControl<TextBlock>("optionTitle");
            optionTitle.Text = App.StringResourcesService["savedSuccessfully"];
            optionTitle.IsVisible = true;
            Timer timerAuto = new Timer(2000);
            timerAuto.Elapsed += delegate (object? s, ElapsedEventArgs ee) { App.ShellService.AddAction(() => { optionTitle.Text = ""; }); };
            timerAuto.Start();

        }
        /// <summary>
        /// Closes the window obtained from UserControl, then calls ShellService.Logout.
        /// </summary>
        public void CloseCommandHandler()
        {
            ((UserControl as Avalonia.Controls.Window)).Close();
            App.ShellService.Logout();
        }
        private bool isEnabledLoginBtn = true;
        public bool IsEnabledLoginBtn { get => isEnabledLoginBtn; set => this.RaiseAndSetIfChanged(ref isEnabledLoginBtn, value); }
        /// <summary>
        /// On AuthSuccess, both handlers are detached before InitPreloader, so later status changes
        /// no longer reach this window. Every other status is mapped to a localized message key
        /// inside a queued action; statuses not listed fall back to the unknown-error text.
        /// </summary>
        private void NetService_OnChangeNetStatus(Services.NetService.NetStatus status, string? message = null)
        {
            if (status == Services.NetService.NetStatus.AuthSuccess)
            {
                App.NetService.ChangeNetStatus -= NetService_OnChangeNetStatus;
                App.ConfigurationService.SavedConfiguration -= SavedConfigurationHandler;
                App.ShellService.InitPreloader();
            }
            else
            {
                App.ShellService.AddAction(() =>
                {
                    string error = "";
                    switch (status)
                    {
                        case Services.NetService.NetStatus.AuthErrorUserNotActive:
                            error = App.StringResourcesService["userInactive"];
                            break;
                        case Services.NetService.NetStatus.AuthErrorUserNotExist:
                            error = App.StringResourcesService["ehUserDoesNotExist"];
                            break;
                        case Services.NetService.NetStatus.AuthErrorUserRight:
                            error = App.StringResourcesService["UserRightsError"];
                            break;
                        case Services.NetService.NetStatus.AuthErrorWrongPassword:
                            error = App.StringResourcesService["ehInvalidPassword"];
                            break;
                        case Services.NetService.NetStatus.ErrorConnectionMaxAttempt:
                            error = App.StringResourcesService["NoServerConnection"];
                            break;
                        default:
                            error = App.StringResourcesService["ehUnknownError"];
                            break;
                    }
                    this.showErrorLoginMessage(error);
                    App.LogService.Print($"Login error: {status}", "LoginWindowViewModel");
                });
            }
        }

        /// <summary>
        /// Also stops NetService and re-enables the login button so the user can retry. When called
        /// from the status handler, it queues one more action from inside an action that is already
        /// queued.
        /// </summary>
        private void showErrorLoginMessage(string message)
        {
            App.ShellService.AddAction(() =>
            {
                LoginWindow loginWindow = (LoginWindow)UserControl;
                TextBlock loginInfo = loginWindow.FindControl<TextBlock>("login_info");
                loginInfo.Text = message;
                loginInfo.IsVisible = true;
                loginInfo.Foreground = SolidColorBrush.Parse("#FFFFFF");
                App.NetService.Stop();
                IsEnabledLoginBtn = true;
            });

        }
        /// <summary>
        /// Draws a 2-pixel border in the given brush to mark a field as missing.
        /// </summary>
        private void fillTextBoxBorder(Avalonia.Controls.TextBox tb, IBrush brush)
        {
            tb.BorderThickness = new Avalonia.Thickness(2, 2, 2, 2);
            tb.BorderBrush = brush;
        }
        /// <summary>
        /// Replaces the border brush with a new default SolidColorBrush when a login attempt goes
        /// ahead.
        /// </summary>
        private void clearTextBoxBorder(Avalonia.Controls.TextBox tb)
        {
            var brush = new SolidColorBrush { Opacity = 100 };
            tb.BorderBrush = brush;
        }
        public string? LoginText { get; set; }
        public string? PasswText { get; set; }
        /// <summary>
        /// The button is disabled first, so a second click cannot start another Auth while one is
        /// pending. It stays disabled until showErrorLoginMessage re-enables it or success moves on
        /// to the preloader.
        /// </summary>
        public void LoginCommandHandler()
        {
            IsEnabledLoginBtn = false;
            LoginWindow loginWindow = (LoginWindow)UserControl;

            Avalonia.Controls.TextBox tbL = loginWindow.FindControl<Avalonia.Controls.TextBox>("loginField");
            Avalonia.Controls.TextBox tbP = loginWindow.FindControl<Avalonia.Controls.TextBox>("passwField");

            // Blank or whitespace-only fields stop the attempt. For example, login "  " with
            // password "x" shows the fixed message and outlines only the login box.
            if (string.IsNullOrWhiteSpace(LoginText) || string.IsNullOrWhiteSpace(PasswText))
            {
                IsEnabledLoginBtn = true;
                this.showErrorLoginMessage("Не заполнено");

                if (string.IsNullOrWhiteSpace(LoginText))
                {
                    fillTextBoxBorder(tbL, SolidColorBrush.Parse("#FF4844"));
                }
                if (string.IsNullOrWhiteSpace(PasswText))
                {
                    fillTextBoxBorder(tbP, SolidColorBrush.Parse("#FF4844"));
                }
            }
            else
            {
                // Credentials are saved or cleared before Auth, so the remembered state matches
                // this attempt.
                SaveAuth();
                clearTextBoxBorder(tbL);
                clearTextBoxBorder(tbP);
                ConfigFileLog();
                App.NetService.Auth(LoginText, PasswText);
            }
        }
        public void OptionsCommandHandler()
        {
            LoginWindow loginWindow = (LoginWindow)UserControl;
            loginWindow.ShowOptionsView();
        }
        public void OptionsBackCommandHandler()
        {
            LoginWindow loginWindow = (LoginWindow)UserControl;
            loginWindow.ShowLoginView();
        }
        public void SaveOptionsCommandHandler()
        {
            App.ConfigurationService.SaveConfig();
        }
        /// <summary>
        /// Keys are culture codes taken from resource file names; values are the culture's native
        /// name, passed through StringHelper.MakeUpper, as shown in the language picker.
        /// </summary>
        public Dictionary<string, string> LangDict { get; set; } = new Dictionary<string, string>();
        public void ClearCache()
        {
            App.CacheService.Launch();
            App.CacheService.CacheController.ClearAll();
        }

        /// <summary>
        /// Reads every file in the relative Assets/StringResources folder. A name that is not a
        /// known culture makes GetCultureInfo throw, and a second file with the same base name
        /// makes Add throw. Both are caught and logged, and that file is skipped.
        /// </summary>
        public void LoadLocalizationInfo()
        {
            var files = System.IO.Directory.GetFiles($"Assets/StringResources/");

            foreach (var file in files)
            {
                string nameLang = Path.GetFileNameWithoutExtension(file);
                try
                {
                    var cultureInfo = System.Globalization.CultureInfo.GetCultureInfo(nameLang);
                    if (cultureInfo != null)
                    {
                        LangDict.Add(nameLang, StringHelper.MakeUpper(cultureInfo.NativeName));
                    }
                }
                catch (Exception ex)
                {
                    App.LogService.Print(ex);
                }
            }



        }

        private string? selectedLanguage;
        /// <summary>
        /// The setter maps the displayed name back to its code with the first matching entry; a
        /// null value stores "ru". If nothing matches, FirstOrDefault returns a default pair whose
        /// Key is null. The config is saved on every assignment, before the change notification is
        /// raised.
        /// </summary>
        public string? SelectedLanguage
        {
            get
            {
                return selectedLanguage;
            }
            set
            {
                if (value != null)
                    Config.Shell_LanguageCode = LangDict.FirstOrDefault(i => i.Value == value).Key;
                else
                    Config.Shell_LanguageCode = "ru";
                this.SaveOptionsCommandHandler();
                this.RaiseAndSetIfChanged(ref selectedLanguage, value);
            }
        }

        /// <summary>
        /// Re-reads config.json and deserializes it with Populate, so missing members take their
        /// default values. Name and password are nulled before serializing, so they never reach the
        /// log, and nothing is logged when deserialization yields null.
        /// </summary>
        public void ConfigFileLog()
        {
            string dataString = "";
            string config_file_data = new TextFileSaver("config.json").GetData();
            var jsonSettings = new JsonSerializerSettings
            {
                DefaultValueHandling = DefaultValueHandling.Populate,
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented
            };
            Configuration = JsonConvert.DeserializeObject<Models.ConfigurationsModel>(config_file_data, jsonSettings);
            if (Configuration != null)
            {
                Configuration.Login_Name = null;
                Configuration.Login_Password = null;
            }
            dataString = JsonConvert.SerializeObject(Configuration, jsonSettings);
            if (Configuration != null)
            {
                App.LogService.Print($"Configuration: {dataString}", "ConfigurationService");
            }
        }

        /// <summary>
        /// With RememberMe on, both fields are written and saved. With it off, a save happens only
        /// when both were stored; otherwise the config is left untouched.
        /// </summary>
        public void SaveAuth()
        {
            if (RememberMe)
            {
                Config.Login_Name = LoginText;
                Config.Login_Password = PasswText;
                Config.SaveConfig();
            }
            else
            {
                if (Config.Login_Name != null && Config.Login_Password != null)
                {
                    Config.Login_Name = null;
                    Config.Login_Password = null;
                    Config.SaveConfig();
                }
            }
        }

        /// <summary>
        /// Exposes the same version string that the constructor writes to the log.
        /// </summary>
        public string? AppVersion => App.AppInfoService.Version.ToString();
    }
}
