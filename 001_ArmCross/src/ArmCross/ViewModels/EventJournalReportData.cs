namespace ArmCross.ViewModels;

/// <summary>
/// Input for building the event journal report: a time range plus object, class, reason, detector
/// and active ids.
/// </summary>
internal class EventJournalReportData
{
    public long TimeFrom { get; set; }
    public long TimeTo { get; set; }
    public int SiteId { get; set; }
    public int ClassId { get; set; } = -1;
    public int ReasonId { get; set; } = -1;
    public int DetectorId { get; set; } = -1;
    public int ActiveId { get; set; } = -1;

    /// <summary>
    /// Данные для формирования отчета по журналу событий
    /// </summary>
    /// <param name="timeFrom">Время С</param>
    /// <param name="timeTo">Время ПО</param>
    /// <param name="siteId">Id объекта</param>
    /// <param name="classId">Класс</param>
    /// <param name="reasonId">Причина</param>
    /// <param name="detectorId">Detector ID</param>
    /// <param name="activeId">Active ID</param>
    public EventJournalReportData(long timeFrom, long timeTo, int siteId = -1, int classId = -1, int reasonId = -1, int detectorId = -1, int activeId = -1)
    {
        // All seven values are stored as given, without range checks; any id the caller omits
        // becomes -1, SiteId included.
        TimeFrom = timeFrom;
        TimeTo = timeTo;
        SiteId = siteId;
        ClassId = classId;
        ReasonId = reasonId;
        DetectorId = detectorId;
        ActiveId = activeId;
    }
}
