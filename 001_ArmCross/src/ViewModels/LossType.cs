namespace ArmCross.ViewModels
{
    /// <summary>
    /// Вид потери связи в отчёте (имя выводится в отчёт)
    /// </summary>
    public enum LossType
    {
        LAN,
        GSM,
        OFFLINE
    }
}
