/*
 * Client settings object that is deserialized from a config file, reset with SetDefault and
 * repaired with ValidationCheck. Property names follow a Section_Key pattern and are plain
 * auto-properties, so assigning one raises nothing; bound views learn of changes only through
 * UpdateProperty or UpdateProperties. ValidationCheck walks every public property by reflection
 * and copies the default over null values and out-of-range integers. A new setting therefore also
 * needs a line in SetDefault, otherwise the repair copies null or zero back.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ArmCross.Models
{
    /// <summary>
    /// Настройки клиента (config.json). Свойства Раздел_Ключ.
    /// </summary>
    public class ConfigurationsModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only by UpdateProperty; none of the property setters below invoke it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public bool Alarm_AlarmAlert { get; set; }
        public bool Alarm_AlarmAlertColor { get; set; }
        public int Alarm_AlarmAlertTime { get; set; }
        public int Alarm_AlarmMuteTime { get; set; }
        public int Alarm_LongProcessingTime { get; set; }
        public string Alarm_NewAlarmSoundPath { get; set; }
        public string Alarm_NewSabotageSoundPath { get; set; }
        public string Alarm_NewFaultSoundPath { get; set; }
        public string Alarm_LongProcessingSoundPath { get; set; }
        public string Alarm_ArmSoundPath { get; set; }
        public string Alarm_DisarmSoundPath { get; set; }
        public string Alarm_WarningSoundPath { get; set; }
        public string Alarm_NotReadySoundPath { get; set; }
        public bool Alarm_UseLongProcessingSound { get; set; }
        public bool Alarm_UseArmSound { get; set; }
        public bool Alarm_UseDisarmSound { get; set; }
        public bool Alarm_UseWarningSound { get; set; }
        public bool Alarm_UseNotReadySound { get; set; }
        public bool Alarm_OfficerMayEditGZlist { get; set; }
        public bool Alarm_ShowEventDate { get; set; }
        public bool Alarm_ShowEventDomain { get; set; }
        public bool Alarm_ShowMonitorAfterNewAlarm { get; set; }
        public bool Alarm_ShowStreamAfterNewAlarm { get; set; }
        public bool Alarm_ShowToOperatorOnlyHisAlarms { get; set; }
        public bool Alarm_SkipStepProcessingByOfficer { get; set; }
        public bool Alarm_SkipStepProcessingByOfficerAfterPT { get; set; }

        public int App_BackgroundWorkersTimeout { get; set; }
        public bool App_CanChangeTimeout { get; set; }
        public bool App_CanEveryoneChangeConfig { get; set; }
        public int App_Color { get; set; }
        public int App_FontSize { get; set; }
        public bool App_GlobalSerchById { get; set; }
        public bool App_GlobalSerchChar { get; set; }
        public bool App_HotkeysEnabled { get; set; }
        public int App_LogFilesCount { get; set; }
        public bool App_LogJournalEnabled { get; set; }
        public bool App_RemoveOtherExec { get; set; }
        public bool App_ShowConnectedServerInfo { get; set; }
        public bool App_ShowHorizontalLinesForSitesAndDevices { get; set; }
        public bool App_ShowUpdate { get; set; }
        public bool App_TakeEvents { get; set; }
        public bool App_UseClientCreatorWizard { get; set; }

        public bool Engineer_CanGetUpdate { get; set; }
        public bool Engineer_CanReload { get; set; }
        public bool Engineer_ShowThresholdFields { get; set; }

        public EventsViewerFilteringMethod EventJournal_FilteringMethod { get; set; }
        public bool EventJournal_ShowAddress { get; set; }
        public bool EventJournal_ShowEventDate { get; set; }
        public bool EventJournal_ShowEventDevice { get; set; }
        public bool EventJournal_ShowEventDeviceName { get; set; }
        public bool EventJournal_ShowEventDomain { get; set; }
        public bool EventJournal_ShowEventId { get; set; }
        public bool EventJournal_ShowEventKey { get; set; }
        public bool EventJournal_ShowEventSource { get; set; }
        // Скрываемые события (окно HideEvents): true = не показывать
        public bool EventJournal_ShowBuffer { get; set; }
        public bool EventJournal_ShowChargeBattery { get; set; }
        public bool EventJournal_ShowFailureBattery { get; set; }
        public int Events_HoursLimit { get; set; }

        public bool Lawyer_UseINN { get; set; }
        public bool Lawyer_UseKPP { get; set; }
        public bool Lawyer_UseOGRN { get; set; }

        public string Log_pathfile { get; set; }
        public string Login_Name { get; set; }
        public string Login_Password { get; set; }
        public bool Malfunction_UseMalfManager { get; set; }

        /// <summary>
        /// Primary and second server address and port pairs. Only the two port entries fall under
        /// the 65535 cap in ValidationCheck, because that check matches names ending in "Port".
        /// </summary>
        public string Net_PrimaryServerAddress { get; set; }
        public int Net_PrimaryServerPort { get; set; }
        public string Net_SecondServerAddress { get; set; }
        public int Net_SecondServerPort { get; set; }
        public int Net_AuthTimeout { get; set; }
        public int Net_ReceiveTimeout { get; set; }
        public int Net_SendTimeout { get; set; }
        public int Net_PingDelaySeconds { get; set; }
        public int Net_PingMaxNumber { get; set; }
        public int Net_ReconnectMaxCounter { get; set; }
        public int Net_WorkerPlainSleepTimeout { get; set; }
        public int Net_WorkerRestartTimeout { get; set; }

        public bool Report_EventJournalProMode { get; set; }
        public bool Report_ShowSaveDialog { get; set; }

        public string Shell_LanguageCode { get; set; }
        public int Shell_SleepTimeout { get; set; }

        /// <summary>
        /// A zero or negative card width or height is restored to its SetDefault value by
        /// ValidationCheck.
        /// </summary>
        public int SiteCard_Width { get; set; }
        public int SiteCard_Height { get; set; }

        public int Sites_MaxSitesOnPageInMonitor { get; set; }
        public bool Sites_SchemeSaveSubstrateOnServer { get; set; }
        public bool Sites_ShowActionsMalfunction { get; set; }
        public bool Sites_ShowAdditionalInfoField { get; set; }
        public bool Sites_ShowDelegatedUsers { get; set; }
        public bool Sites_ShowDevices { get; set; }
        public bool Sites_ShowLocation { get; set; }
        public bool Sites_ShowResponsibles { get; set; }
        public bool Sites_ShowSiteScheme { get; set; }
        public bool Sites_ShowSiteStructure { get; set; }
        public bool Sites_ShowTechnologicalAffects { get; set; }
        public bool Sites_SiteSchemeOnTab { get; set; }

        public string ThirdPartyServices_IvideonClientId { get; set; }
        public string ThirdPartyServices_IvideonHostServer { get; set; }
        public string ThirdPartyServices_IvideonApiServer { get; set; }
        public bool ThirdPartyServices_UarmSupport { get; set; }

        /// <summary>
        /// Not a Section_Key setting. SetDefault replaces it with a new empty collection,
        /// discarding any operators already in it.
        /// </summary>
        public ObservableCollection<MobileOperatorModel> MobileOperators { get; set; }

        /// <summary>
        /// Overwrites every setting with a fixed default. ValidationCheck also runs this on a
        /// throwaway instance to get its fallback values, so changing a default here changes what
        /// repair restores.
        /// </summary>
        public void SetDefault()
        {
            Alarm_AlarmAlert = true;
            Alarm_AlarmAlertColor = true;
            Alarm_AlarmAlertTime = 5;
            Alarm_AlarmMuteTime = 60;
            Alarm_LongProcessingTime = 300;
            // All eight sound paths default to the same bundled file.
            Alarm_NewAlarmSoundPath = "Assets/Media/alarm.wav";
            Alarm_NewSabotageSoundPath = "Assets/Media/alarm.wav";
            Alarm_NewFaultSoundPath = "Assets/Media/alarm.wav";
            Alarm_LongProcessingSoundPath = "Assets/Media/alarm.wav";
            Alarm_ArmSoundPath = "Assets/Media/alarm.wav";
            Alarm_DisarmSoundPath = "Assets/Media/alarm.wav";
            Alarm_WarningSoundPath = "Assets/Media/alarm.wav";
            Alarm_NotReadySoundPath = "Assets/Media/alarm.wav";
            Alarm_UseLongProcessingSound = true;
            Alarm_UseArmSound = false;
            Alarm_UseDisarmSound = false;
            Alarm_UseWarningSound = false;
            Alarm_UseNotReadySound = false;
            Alarm_OfficerMayEditGZlist = true;
            Alarm_ShowEventDate = true;
            Alarm_ShowEventDomain = true;
            Alarm_ShowMonitorAfterNewAlarm = true;
            Alarm_ShowStreamAfterNewAlarm = false;
            Alarm_ShowToOperatorOnlyHisAlarms = false;
            Alarm_SkipStepProcessingByOfficer = false;
            Alarm_SkipStepProcessingByOfficerAfterPT = false;

            App_BackgroundWorkersTimeout = 100;
            App_CanChangeTimeout = true;
            App_CanEveryoneChangeConfig = true;
            // App_Color defaults to 0, which ValidationCheck treats as out of range; repair then
            // copies the default 0 back, so the value stays 0.
            App_Color = 0;
            App_FontSize = 14;
            App_GlobalSerchById = true;
            App_GlobalSerchChar = false;
            App_HotkeysEnabled = true;
            App_LogFilesCount = 5;
            App_LogJournalEnabled = true;
            App_RemoveOtherExec = false;
            App_ShowConnectedServerInfo = true;
            App_ShowHorizontalLinesForSitesAndDevices = false;
            App_ShowUpdate = true;
            App_TakeEvents = true;
            App_UseClientCreatorWizard = true;

            Engineer_CanGetUpdate = true;
            Engineer_CanReload = true;
            Engineer_ShowThresholdFields = true;

            EventJournal_FilteringMethod = EventsViewerFilteringMethod.Combined;
            EventJournal_ShowAddress = true;
            EventJournal_ShowEventDate = true;
            EventJournal_ShowEventDevice = true;
            EventJournal_ShowEventDeviceName = true;
            EventJournal_ShowEventDomain = true;
            EventJournal_ShowEventId = true;
            EventJournal_ShowEventKey = true;
            EventJournal_ShowEventSource = true;
            EventJournal_ShowBuffer = false;
            EventJournal_ShowChargeBattery = false;
            EventJournal_ShowFailureBattery = false;
            Events_HoursLimit = 24;

            Lawyer_UseINN = true;
            Lawyer_UseKPP = true;
            Lawyer_UseOGRN = true;

            Log_pathfile = "log.txt";
            // Credentials default to null. ValidationCheck copies null from the default, so
            // missing credentials stay null rather than becoming empty strings.
            Login_Name = null;
            Login_Password = null;
            Malfunction_UseMalfManager = true;

            Net_PrimaryServerAddress = "127.0.0.1";
            Net_PrimaryServerPort = 9000;
            // An empty string, not null. ValidationCheck leaves empty strings untouched, so this
            // value passes repair as is.
            Net_SecondServerAddress = "";
            Net_SecondServerPort = 9000;
            Net_AuthTimeout = 10000;
            Net_ReceiveTimeout = 5000;
            Net_SendTimeout = 5000;
            Net_PingDelaySeconds = 10;
            Net_PingMaxNumber = 3;
            Net_ReconnectMaxCounter = 10;
            Net_WorkerPlainSleepTimeout = 10;
            Net_WorkerRestartTimeout = 1000;

            Report_EventJournalProMode = false;
            Report_ShowSaveDialog = false;

            Shell_LanguageCode = "ru";
            Shell_SleepTimeout = 10;

            SiteCard_Width = 1200;
            SiteCard_Height = 800;

            Sites_MaxSitesOnPageInMonitor = 20;
            Sites_SchemeSaveSubstrateOnServer = true;
            Sites_ShowActionsMalfunction = true;
            Sites_ShowAdditionalInfoField = true;
            Sites_ShowDelegatedUsers = true;
            Sites_ShowDevices = true;
            Sites_ShowLocation = true;
            Sites_ShowResponsibles = true;
            Sites_ShowSiteScheme = true;
            Sites_ShowSiteStructure = true;
            Sites_ShowTechnologicalAffects = true;
            Sites_SiteSchemeOnTab = false;

            ThirdPartyServices_IvideonClientId = "";
            ThirdPartyServices_IvideonHostServer = "";
            ThirdPartyServices_IvideonApiServer = "https://openapi-alpha-eu01.ivideon.com";
            ThirdPartyServices_UarmSupport = true;

            MobileOperators = new ObservableCollection<MobileOperatorModel>();
        }

        /// <summary>
        /// Пустые значения и числа вне допустимого (&lt;= 0, порт &gt; 65535) заменяются значениями по умолчанию.
        /// </summary>
        public void ValidationCheck()
        {
            // A fresh default instance serves as the source of fallback values; this instance
            // keeps its own settings until each one is checked.
            var def = new ConfigurationsModel();
            def.SetDefault();
            // Reflection covers every public property, including MobileOperators. Bools are never
            // null, and an enum boxed as object does not match the int pattern, so
            // EventJournal_FilteringMethod and all bools pass untouched.
            foreach (var p in typeof(ConfigurationsModel).GetProperties())
            {
                var value = p.GetValue(this);
                // && binds tighter than ||, so any int at or below zero is reset, while only ports
                // are also capped at 65535. Example: Net_PrimaryServerPort 70000 becomes 9000 and
                // App_FontSize 0 becomes 14, but Net_AuthTimeout 100000 is kept. A null
                // MobileOperators receives the default instance's new empty collection.
                if (value == null || value is int i && (i <= 0 || i > 65535 && p.Name.EndsWith("Port")))
                    p.SetValue(this, p.GetValue(def));
            }
        }

        /// <summary>
        /// Raises PropertyChanged by name so bindings re-read a setting that was assigned directly.
        /// </summary>
        public void UpdateProperty(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises a notification for every public property of the runtime type. This is needed
        /// after bulk changes such as SetDefault or ValidationCheck, which raise nothing
        /// themselves.
        /// </summary>
        public void UpdateProperties()
        {
            foreach (var p in GetType().GetProperties())
                UpdateProperty(p.Name);
        }
    }
}
