namespace ArmCross.Models
{
    /// <summary>
    /// Шаги мастера подключения клиента, по порядку (Next: +1, Prev: -1)
    /// </summary>
    public enum MasterState
    {
        start,
        selectSite,
        selectDomainPco,
        selectDomain,
        createUser,
        changesOverview,
        finishing,
        finish,
        assignDevice
    }
}
