/*
 * Gives the report code named string constants in place of literals. Being const, each value is
 * compiled into the code that uses it, so a changed value reaches another assembly only once that
 * assembly is rebuilt. Nothing here is checked against the resources at compile time, so a typo in
 * a value shows up only at lookup.
 */
namespace ArmCross.Services
{
    /// <summary>
    /// Ключи строковых ресурсов (App.StringResourcesService[...]) отчёта о потерях связи
    /// </summary>
    public static class StringResources
    {
        // Тег журнала и команда сервера
        public const string COMMUNICATION_LOSS_REPORT_VIEW_MODEL = "CommunicationLossReportViewModel";
        /// <summary>
        /// Unlike the keys below, this value is upper case, like the query names the server packets
        /// carry (EVENTS, SITES).
        /// </summary>
        public const string EVENTS_REPORT = "EVENTS_REPORT";

        /// <summary>
        /// From here on the values are resource keys in camelCase. A lookup goes by the value, not
        /// by the constant's name, so each value must match its key exactly, case included.
        /// </summary>
        public const string AVERAGE_DURATION_ALL_GSM_LOSSES = "averageDurationAllGsmLosses";
        public const string AVERAGE_DURATION_ALL_LAN_LOSSES = "averageDurationAllLanLosses";
        public const string AVERAGE_DURATION_ALL_OFFLINE_LOSSES = "averageDurationAllOfflineLosses";
        public const string AVERAGE_DURATION_GSM_LOSSES = "averageDurationGsmLosses";
        public const string AVERAGE_DURATION_LAN_LOSSES = "averageDurationLanLosses";
        public const string AVERAGE_DURATION_OFFLINE_LOSSES = "averageDurationOfflineLosses";
        public const string CANT_SAVE_IN_WINDOWS = "cantSaveInWindows";
        public const string COMMUNICATION_LOSS_REPORT = "communicationLossReport";
        /// <summary>
        /// Here the value is not the camel-case form of the name: the key is
        /// communicationLossReportSaving, and that string is what the lookup uses.
        /// </summary>
        public const string COMMUNICATION_LOSS_REPORT_SAVE = "communicationLossReportSaving";
        public const string DEVICE_CN_SLASH = "deviceCnSlash";
        public const string EMPTY_CATEGORY = "emptyCategory";
        public const string EMPTY_TYPE = "emptyType";
        public const string ERROR = "error";
        public const string ERROR_WHILE_BUILDING_REPORT = "errorWhileBuildingReport";
        public const string ERROR_WHILE_RECEIVING_EVENTS = "errorWhileReceivingEvents";
        public const string FROM_DATE_TO_DATE = "fromDateToDate";
        public const string GSM_LOSS_DIAGRAM = "gsmLossDiagram";
        public const string HOURS_SHORT = "hoursShort";
        public const string HTML_FORMAT = "htmlFormat";
        public const string LAN_LOSS_DIAGRAM = "lanLossDiagram";
        public const string LOSS_DURATION = "lossDuration";
        public const string LOSS_END_TIME = "lossEndTime";
        public const string LOSS_START_TIME = "lossStartTime";
        public const string LOSS_TYPE = "lossType";
        public const string MINUTES_SHORT = "minutesShort";
        public const string NUMBER_OF_LONG_LOSSES = "numberOfLongLosses";
        public const string NUMBER_OF_LOSSES = "numberOfLosses";
        public const string NUMBER_OF_SHORT_LOSSES = "numberOfShortLosses";
        public const string OFFLINE_LOSS_DIAGRAM = "offlineLossDiagram";
        public const string PDF_FORMAT = "pdfFormat";
        /// <summary>
        /// The constants are ordered by ordinal name, where S sorts before the underscore, so
        /// REPORTS comes before REPORT_SAVED; a new one goes in its sorted place.
        /// </summary>
        public const string REPORTS = "reports";
        public const string REPORT_SAVED = "reportSaved";
        public const string SECONDS_SHORT = "secondsShort";
        public const string SELECT_AT_LEAST_ONE_SITE = "selectAtLeastOneSite";
        public const string SEQUENTIAL_NUMBER_SHORT = "sequentialNumberShort";
        public const string SITE = "site";
        public const string SUCCESSFULLY = "successfully";
        public const string TIME = "time";
        public const string TOTAL_CAPITAL = "totalCapital";
        public const string TOTAL_NUMBER_OF_LONG_LOSSES = "totalNumberOfLongLosses";
        public const string TOTAL_NUMBER_OF_SHORT_LOSSES = "totalNumberOfShortLosses";
        public const string UNKNOWN_N = "unknownN";
        public const string UNKNOWN_TYPE = "unknownType";
        public const string XLS_FORMAT = "xlsFormat";
    }
}
