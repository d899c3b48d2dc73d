/*
 * Backs the settings window by reading config.json twice into two separate models: Config, which
 * the view edits, and a snapshot kept as a fallback. Edits reach Config through bound properties,
 * radio-style filtering flags, a language picker, mobile-operator rows and sound-file pickers.
 * Save hands Config to App.ConfigurationService and persists it, and writes the snapshot back
 * instead if saving fails or throws. Dialogs and message boxes are owned by UserControl when it is
 * the ConfiguratorWindow. The saved flag links Default to Exit so that Exit can skip its save
 * prompt.
 */
using ArmCross.Extentions.CollectionExtentions;
using ArmCross.Models;
using ArmCross.Models.DozorResponseModel;
using ArmCross.Services;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.TextFormatting;
using Avalonia.Styling;
using DynamicData;
using FastReport.Editor;
using System.Reactive;
using Avalonia.Layout;
using System.Windows;
using FastReport.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ArmCross.Services.ConfigurationService;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Collections.ObjectModel;
using Window = Avalonia.Controls.Window;
using ArmCross.Services.ConfigurationService.ISavers;
using ArmCross.Utils.StringHelper;
using ArmCross.Views;
using System.IO;
using FastReport;
using System.Reflection.Emit;
using System.Linq;

namespace ArmCross.ViewModels
{
    public class ConfiguratorViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing fields for the three filtering flags. The constructor sets at most one of them
        /// directly from the stored method, bypassing the setters so that Config is not rewritten.
        /// </summary>
        private bool separatedEventsViewerFiltering;

        private bool globalEventsViewerFiltering;

        private bool combinedEventsViewerFiltering;

        /// <summary>
        /// Deserialized separately from Config, so edits never reach it. Writing it back on a
        /// failed save restores the file as it was when the window opened and discards every change
        /// made in this window.
        /// </summary>
        private ConfigurationsModel backupConfig;

        public ConfigurationsModel Config { get; set; }

        public bool IsCanEveryoneChangeConfigVisible { get; set; }

        /// <summary>
        /// Each label is computed from Config on every read and has no notification of its own, so
        /// the Select*Sound methods raise it by name after changing the path.
        /// </summary>
        public string Alarm_LongProcessingSoundPathShort { get => TakePathFromConfig(Config.Alarm_LongProcessingSoundPath); }
        public string Alarm_NewAlarmSoundPathShort { get => TakePathFromConfig(Config.Alarm_NewAlarmSoundPath); }
        public string ShownVersion { get => App.ServerOptionsService?.Shown_Version ?? ""; }
        /// <summary>
        /// True only when the server reports a version containing at least one non-whitespace
        /// character.
        /// </summary>
        public bool IsEnabledUpdate { get => !string.IsNullOrWhiteSpace(App.ServerOptionsService?.Shown_Version); }
        public string Alarm_NewSabotageSoundPathShort { get => TakePathFromConfig(Config.Alarm_NewSabotageSoundPath); }
        public string Alarm_NewFaultSoundPathShort { get => TakePathFromConfig(Config.Alarm_NewFaultSoundPath); }        
        public string Alarm_ArmSoundPathShort { get => TakePathFromConfig(Config.Alarm_ArmSoundPath); }
        public string Alarm_DisarmSoundPathShort { get => TakePathFromConfig(Config.Alarm_DisarmSoundPath); }
        public string Alarm_WarningSoundPathShort { get => TakePathFromConfig(Config.Alarm_WarningSoundPath); }
        public string Alarm_NotReadySoundPathShort { get => TakePathFromConfig(Config.Alarm_NotReadySoundPath); }

        /// <summary>
        /// A null, empty or whitespace path gives the localized "fileNotSelected" text; any other
        /// path is shortened to a 60-character budget.
        /// </summary>
        private string TakePathFromConfig(string pathInConfig)
        {
            string result;
            if (!string.IsNullOrWhiteSpace(pathInConfig))
                result = PathShortifier(pathInConfig, 60);
            else
                result = App.StringResourcesService["fileNotSelected"];

            return result;
        }

        /// <summary>
        /// Paths of up to size - 5 characters (55 for the callers here) come back unchanged. Longer
        /// paths are split on backslashes if any are present, otherwise on slashes, and rebuilt
        /// with slashes around a ".../" marker.
        /// </summary>
        private string PathShortifier(string path, int size)
        {
            string result = "";

            if (path.Length > size - 5)
            {
                string filename = Path.GetFileName(path);
                string[] arrDir;
                if (path.Contains('\\'))
                    arrDir = path.Split("\\");
                else if (path.Contains('/'))
                    arrDir = path.Split("/");
                else
                    arrDir = new string[] { path };

                // Long-name case: with size 60 and first segment "D:" the limit is 60 - (2 + 8) =
                // 50. A 54-character name is cut to 54 - 10 = 44 characters and returned as
                // "D:/.../" followed by those 44 characters and "...".
                if (filename.Length > size - (arrDir[0].Length + 8))
                {
                    filename = filename.Substring(0, filename.Length - (arrDir[0].Length + 8));
                    result = arrDir[0] + "/.../" + filename + "...";
                    return result;
                }
                else
                {
                    // Segments are appended from the start while prefix plus segment plus file
                    // name stays under size. The first segment that would reach size stops the
                    // loop, and the file name follows ".../".
                    string shortPath = "";
                    foreach (string item in arrDir)
                    {
                        if (shortPath.Length + item.Length + filename.Length < size)
                        {
                            shortPath += item + "/";
                        }
                        else
                        {
                            break;
                        }
                    }
                    result = shortPath + ".../" + filename;
                    return result;
                }
            }
            else
                result = path;

            return result;
        }

        #region Colored
        /// <summary>
        /// The three flags act as one radio group. Setting a flag to true stores its method in
        /// Config. Setting it to false only changes the flag and leaves Config untouched.
        /// </summary>
        public bool SeparatedEventsViewerFiltering {
            get => separatedEventsViewerFiltering;
            set
            {
                this.RaiseAndSetIfChanged(ref separatedEventsViewerFiltering, value);
                if (value) Config.EventJournal_FilteringMethod = EventsViewerFilteringMethod.Separated;
            }
        }

        public bool GlobalEventsViewerFiltering { get => globalEventsViewerFiltering;
            set {
                this.RaiseAndSetIfChanged(ref globalEventsViewerFiltering, value);
                if (value) Config.EventJournal_FilteringMethod = EventsViewerFilteringMethod.Global;
            }
        }

        public bool CombinedEventsViewerFiltering { get => combinedEventsViewerFiltering;
            set
            {
                this.RaiseAndSetIfChanged(ref combinedEventsViewerFiltering, value);
                if (value) Config.EventJournal_FilteringMethod = EventsViewerFilteringMethod.Combined;
            }
        }
        #endregion

        /// <summary>
        /// Fills LangDict from the file names in Assets/StringResources/, resolved against the
        /// working directory. A file "ru.json" gives the key "ru", and the value is that culture's
        /// native name passed through MakeUpper.
        /// </summary>
        public void LoadLocalizationInfo()
        {
            string[] files = System.IO.Directory.GetFiles("Assets/StringResources/");

            foreach (var path in files)
            {
                var resultString = Path.GetFileNameWithoutExtension(path);
                // Two cases throw here: a name that GetCultureInfo rejects, and a second file with
                // the same base name, which is a duplicate key for Add. Either one is logged, that
                // file is skipped and the loop goes on.
                try
                {
                    var culture = System.Globalization.CultureInfo.GetCultureInfo(resultString);
                    if (culture != null)
                    {
                        LangDict.Add(resultString, culture.NativeName.MakeUpper());
                    }
                }
                catch (Exception e)
                {
                    App.LogService.Print(e);
                }
            }
        }

        /// <summary>
        /// Set only by Default and read by Exit.
        /// </summary>
        bool saved = false;

        /// <summary>
        /// Maps culture names to the display names shown in the picker. SelectedLanguage holds a
        /// display name and converts it back to a key.
        /// </summary>
        public Dictionary<string, string> LangDict { get; set; } = new Dictionary<string, string>();

        public ConfiguratorViewModel()
        {
            LoadLocalizationInfo();
            // This is SuperAdmin or OrgAdmin or DomainAdmin, because the negated pair is the De
            // Morgan form of SuperAdmin || OrgAdmin. A user with none of the three flags gets
            // false.
            IsCanEveryoneChangeConfigVisible = !(!App.DataService.Roles.Roles.HasFlag(RolesEnum.SuperAdmin) &&
                                                 !App.DataService.Roles.Roles.HasFlag(RolesEnum.OrgAdmin))
                                               || App.DataService.Roles.Roles.HasFlag(RolesEnum.DomainAdmin);

            var config = new TextFileSaver("config.json").GetData();
            // Null and default-valued JSON entries are skipped, so the model keeps its own initial
            // values for them. If a copy deserializes to null, it is rebuilt with SetDefault
            // before ValidationCheck runs.
            var settingsJson = new JsonSerializerSettings()
            {
                DefaultValueHandling = DefaultValueHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore,
            };
            backupConfig = JsonConvert.DeserializeObject<ConfigurationsModel>(config, settingsJson);
            if (backupConfig == null)
            {
                backupConfig = new ConfigurationsModel();
                backupConfig.SetDefault();
            }
            backupConfig.ValidationCheck();

            this.Config = JsonConvert.DeserializeObject<ConfigurationsModel>(config, settingsJson);
            if (Config == null)
            {
                Config = new ConfigurationsModel();
                Config.SetDefault();
            }
            Config.ValidationCheck();

            FontSizes = new ObservableCollection<int>() { 12, 14, 16, 18, 20 };
            Colors = new ObservableCollection<string>() { App.StringResourcesService["standart"],
                                                          App.StringResourcesService["blue"],
                                                          App.StringResourcesService["green"],
                                                          App.StringResourcesService["yellow"], };

            // The backing field is written instead of SelectedLanguage so the stored code is not
            // rewritten on load. The picker stays null in three cases: an unknown stored code, no
            // "ru" entry when no code is stored, or an empty LangDict.
            if (LangDict.Count > 0)
            {
                if(Config.Shell_LanguageCode != null)
                {
                    if (!LangDict.TryGetValue(Config.Shell_LanguageCode, out selectedLanguage))
                        selectedLanguage = null;
                }
                else
                {
                    if (!LangDict.TryGetValue("ru", out selectedLanguage))
                        selectedLanguage = null;
                }
            }

            // A method outside these three cases leaves all three flags false.
            switch (Config.EventJournal_FilteringMethod)
            {
                case EventsViewerFilteringMethod.Global:
                    globalEventsViewerFiltering = true;
                    break;
                case EventsViewerFilteringMethod.Separated:
                    separatedEventsViewerFiltering = true;
                    break;
                case EventsViewerFilteringMethod.Combined:
                    combinedEventsViewerFiltering = true;
                    break;
            }
            App.StringResourcesService.PropertyChanged += StringResourcesService_PropertyChanged;
        }

        #region Fields
        string selectedLanguage;
        /// <summary>
        /// The display name is mapped back by searching LangDict's values. If nothing matches,
        /// FirstOrDefault gives a default pair and the stored code becomes null. Clearing the
        /// selection stores "ru". Config is written before the change is raised.
        /// </summary>
        public string SelectedLanguage
        {
            get => selectedLanguage; set
            {
                if (value != null)
                    Config.Shell_LanguageCode = LangDict.FirstOrDefault(i => i.Value == value).Key;
                else
                    Config.Shell_LanguageCode = "ru";

                this.RaiseAndSetIfChanged(ref selectedLanguage, value);
            }
        }
        #endregion

        private void StringResourcesService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// True when any of the four server address or port fields in Config differs from the
        /// configuration service's value. Save calls it before SetConfig hands Config over.
        /// </summary>
        private bool CheckForRestart()
        {
            if (
                Config.Net_PrimaryServerAddress != App.ConfigurationService.Net_PrimaryServerAddress ||
                Config.Net_PrimaryServerPort != App.ConfigurationService.Net_PrimaryServerPort ||
                Config.Net_SecondServerAddress != App.ConfigurationService.Net_SecondServerAddress ||
                Config.Net_SecondServerPort != App.ConfigurationService.Net_SecondServerPort
                )
                return true;
            else
                return false;
        }

        public Window HideEventsWindow;
        /// <summary>
        /// The dialog shares this view model as its DataContext. Its owner is the configurator
        /// window when UserControl is one, otherwise App.MainWindow. ShowDialog is not awaited, so
        /// the method returns while the dialog is still open.
        /// </summary>
        public void HideEvents()
        {
            HideEventsWindow = new HideEventsWindow
            {
                DataContext = this
            };

            if (UserControl is ConfiguratorWindow)
                HideEventsWindow.ShowDialog((Avalonia.Controls.Window)(UserControl as ConfiguratorWindow));
            else
                HideEventsWindow.ShowDialog(App.MainWindow);
        }

        /// <summary>
        /// HideEventsWindow is null until HideEvents has run.
        /// </summary>
        public void CloseHideEvents()
        {
            HideEventsWindow.Close();
        }

        public ObservableCollection<int> FontSizes { get; set; }

        public ObservableCollection<string> Languages { get; set; } 

        public ObservableCollection<string> Colors { get; set; }

        // команды
        public async void Save()
        {
            // Почистка пустых операторов
            var operators = Config.MobileOperators;
            // A row is dropped only when all five of its text fields are null or whitespace. A row
            // with any single field filled is kept.
            if (operators != null)
                operators.RemoveAll(o => string.IsNullOrWhiteSpace(o.Name) && string.IsNullOrWhiteSpace(o.PLMN) && string.IsNullOrWhiteSpace(o.GetBalance) && string.IsNullOrWhiteSpace(o.GetNumber) && string.IsNullOrWhiteSpace(o.GetTariff));


            try
            {
                // The warning is awaited, so it is dismissed before the save happens.
                if (CheckForRestart())
                    await MB.Show(App.StringResourcesService["netSettingsWillAppliedAfterRestart"], App.StringResourcesService["warning"], MessageBoxButton.OK,
                        MessageBoxImage.Warning, UserControl as ConfiguratorWindow);

                App.ConfigurationService.SetConfig(Config);

                bool result = App.ConfigurationService.SaveConfig();
                if (result)
                {
                    await MB.Show(App.StringResourcesService["configurationsSaved"], App.StringResourcesService["saved"], MessageBoxButton.OK,
                        MessageBoxImage.Information, UserControl as ConfiguratorWindow);
                }
                else
                {
                    // Rollback: the snapshot is saved instead, and the message tells whether that
                    // save succeeded.
                    App.ConfigurationService.SetConfig(backupConfig);
                    result = App.ConfigurationService.SaveConfig();
                    if (result)
                        await MB.Show(App.StringResourcesService["errorWhileSavingConfigsReturned"], App.StringResourcesService["returningConfigs"], MessageBoxButton.OK,
                            MessageBoxImage.Warning, UserControl as ConfiguratorWindow);
                    else
                        await MB.Show(App.StringResourcesService["configsNotSaved"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as ConfiguratorWindow);
                }
            }
            catch (Exception e)
            {
                // A thrown exception is logged and then takes the same rollback path as a failed
                // SaveConfig.
                App.LogService.Print(e);
                App.ConfigurationService.SetConfig(backupConfig);
                var result = App.ConfigurationService.SaveConfig();
                if (result)
                    await MB.Show(App.StringResourcesService["errorWhileSavingConfigsReturned"], App.StringResourcesService["returningConfigs"], MessageBoxButton.OK,
                        MessageBoxImage.Warning, UserControl as ConfiguratorWindow);
                else
                    await MB.Show(App.StringResourcesService["configsNotSaved"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as ConfiguratorWindow);
            }
            // Every branch ends here, including a failed rollback, so the window closes once the
            // last message box is dismissed.
            Close();
        }

        /// <summary>
        /// Appends an empty operator, creating the collection first if it is missing. The new row
        /// is then selected in the "OperatorsGrid" and its first column is opened for editing. If
        /// that throws, for example on a grid with no columns, the message goes to the console and
        /// the row stays in the list.
        /// </summary>
        public void AddOperator()
        {
            if(Config != null)
            {
                if (Config.MobileOperators == null)
                    Config.MobileOperators = new ObservableCollection<MobileOperatorModel>();

                var grid = UserControl.FindControl<DataGrid>("OperatorsGrid");

                var item = new MobileOperatorModel();

                
                Config.MobileOperators.Add(item);
                grid.SelectedItem = item;

                try
                {
                    grid.CurrentColumn = grid.Columns[0];
                    grid.BeginEdit();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        public void DelOperator(MobileOperatorModel op)
        {
            if (op != null)
                Config.MobileOperators.Remove(op);
        }

        #region Sounds

        /// <summary>
        /// Every Select*Sound method follows this pattern. An empty result (cancel or failure)
        /// keeps the old path, but both notifications still run, so the label refreshes either way.
        /// </summary>
        public async void SelectNewAlarmSound()
        {
            var path = await OpenAudioFile();
            if (!string.IsNullOrWhiteSpace(path))
                Config.Alarm_NewAlarmSoundPath = path;

            Config.UpdateProperty("Alarm_NewAlarmSoundPath");
            this.RaisePropertyChanged(nameof(Alarm_NewAlarmSoundPathShort));
        }

        public async void SelectNewSabotageSound()
        {
            var path = await OpenAudioFile();
            if (!string.IsNullOrWhiteSpace(path))
                Config.Alarm_NewSabotageSoundPath = path;

            Config.UpdateProperty("Alarm_NewSabotageSoundPath");
            this.RaisePropertyChanged(nameof(Alarm_NewSabotageSoundPathShort));
        }
        public async void SelectNewFaultSound()
        {
            var path = await OpenAudioFile();
            if (!string.IsNullOrWhiteSpace(path))
                Config.Alarm_NewFaultSoundPath = path;

            Config.UpdateProperty("Alarm_NewFaultSoundPath");
            this.RaisePropertyChanged(nameof(Alarm_NewFaultSoundPathShort));
        }

        public async void SelectLongProcessingSound()
        {
            var path = await OpenAudioFile();
            if (!string.IsNullOrWhiteSpace(path))
                Config.Alarm_LongProcessingSoundPath = path;

            Config.UpdateProperty("Alarm_LongProcessingSoundPath");
            this.RaisePropertyChanged(nameof(Alarm_LongProcessingSoundPathShort));
        }

        public async void SelectArmSound()
        {
            var path = await OpenAudioFile();
            if (!string.IsNullOrWhiteSpace(path))
                Config.Alarm_ArmSoundPath = path;

            Config.UpdateProperty("Alarm_ArmSoundPath");
            this.RaisePropertyChanged(nameof(Alarm_ArmSoundPathShort));
        }

        public async void SelectDisarmSound()
        {
            var path = await OpenAudioFile();
            if (!string.IsNullOrWhiteSpace(path))
                Config.Alarm_DisarmSoundPath = path;

            Config.UpdateProperty("Alarm_DisarmSoundPath");
            this.RaisePropertyChanged(nameof(Alarm_DisarmSoundPathShort));
        }

        public async void SelectWarningSound()
        {
            var path = await OpenAudioFile();
            if (!string.IsNullOrWhiteSpace(path))
                Config.Alarm_WarningSoundPath = path;

            Config.UpdateProperty("Alarm_WarningSoundPath");
            this.RaisePropertyChanged(nameof(Alarm_WarningSoundPathShort));
        }

        public async void SelectNotReadySound()
        {
            var path = await OpenAudioFile();
            if (!string.IsNullOrWhiteSpace(path))
                Config.Alarm_NotReadySoundPath = path;

            Config.UpdateProperty("Alarm_NotReadySoundPath");
            this.RaisePropertyChanged(nameof(Alarm_NotReadySoundPathShort));
        }
        #endregion

        /// <summary>
        /// Nothing is awaited; the method only asks Config to announce the two log journal
        /// properties.
        /// </summary>
        public async void CheckLogJournal()
        {
            Config.UpdateProperty("App_LogJournalEnabled");
            Config.UpdateProperty("App_LogFilesCount");
        }

        /// <summary>
        /// Returns the chosen file's path, or an empty string on cancel, empty result or failure,
        /// so callers never get null. Only the first entry is read because AllowMultiple is false.
        /// </summary>
        private async Task<string> OpenAudioFile()
        {
            try
            {
                OpenFileDialog openDlg = new OpenFileDialog();
                openDlg.Title = App.StringResourcesService["fileSelection"];
                openDlg.AllowMultiple = false;
                openDlg.Filters.Add(new FileDialogFilter { Name = "Audio files (*.mp3, *.wav)", Extensions = new List<string> { "mp3", "wav" } });
                openDlg.Filters.Add(new FileDialogFilter { Name = "Wave audio file (*.wav)", Extensions = new List<string> { "wav" } });
                openDlg.Filters.Add(new FileDialogFilter { Name = "Audio file (*.mp3)", Extensions = new List<string> { "mp3" } });
                openDlg.Filters.Add(new FileDialogFilter { Name = "All files (*.*)", Extensions = new List<string> { "*" } });

                string[] result = null;
                try
                {
                    result = await openDlg.ShowAsync(UserControl as ConfiguratorWindow);
                }
                catch
                {
                    // A failure while showing the dialog is reported through
                    // ShellService.AddAction without awaiting the box. Execution then falls
                    // through to the empty result.
                    App.ShellService.AddAction(() =>
                    {
                        MB.Show(App.StringResourcesService["couldNotOpenFile"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as ConfiguratorWindow);
                    });
                }

                if (result != null && result.Length > 0)
                    return result[0];
            }
            catch (Exception ex)
            {
                // Errors outside the dialog call, such as while building the filters, show the
                // exception text.
                await MB.Show(ex.Message, App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as ConfiguratorWindow);
            }

            return "";
        }

        /// <summary>
        /// On Yes, Config is reset in place, announced through UpdateProperties, handed to the
        /// service and saved. The confirmation appears only when SaveConfig succeeds, but saved is
        /// set either way, so a later Exit closes without asking.
        /// </summary>
        public async void Default()
        {
            var res = await MB.Show(App.StringResourcesService["qSetSettingsByDefault"], App.StringResourcesService["qByDefault"], MessageBoxButton.YesNo,
                MessageBoxImage.Question, UserControl as ConfiguratorWindow);

            if (res == MessageBoxResult.Yes)
            {

                Config.SetDefault();
                Config.UpdateProperties();
                App.ConfigurationService.SetConfig(Config);

                bool result = App.ConfigurationService.SaveConfig();
                if (result)
                    await MB.Show(App.StringResourcesService["defaultSettingsApplied"], App.StringResourcesService["saved"], MessageBoxButton.OK,
                        MessageBoxImage.Information, UserControl as ConfiguratorWindow);
                saved = true;
            }
        }

        /// <summary>
        /// When nothing is saved, the user is asked Yes/No/Cancel. No closes the window, and Yes
        /// runs Save, which closes the window itself. Any other answer leaves the window open. Save
        /// is not awaited, so Exit returns before saving finishes.
        /// </summary>
        public async void Exit()
        {

            if (!saved)
            {
                var res = await MB.Show(App.StringResourcesService["qSaveSettingsBeforeExit"], App.StringResourcesService["qSave"], MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question, UserControl as ConfiguratorWindow);

                if (res == MessageBoxResult.No)
                    Close();

                if (res == MessageBoxResult.Yes)
                    Save();
            }
            else
                Close();
        }

        // Закрывает окно
        public void Close()
        {
            ((UserControl as ConfiguratorWindow)!).Close();
        }

        /// <summary>
        /// The warning is not awaited, so the method returns while the box is still open.
        /// </summary>
        public void ColorChanged()
        {
            MB.Show(App.StringResourcesService["applyColor"], App.StringResourcesService["warning"], MessageBoxButton.OK,
                        MessageBoxImage.Warning, UserControl as ConfiguratorWindow);
        }

    }
}
