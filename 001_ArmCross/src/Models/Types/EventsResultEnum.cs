namespace ArmCross.Models
{
    /// <summary>
    /// result ответа EVENTS
    /// </summary>
    public enum EventsResultEnum
    {
        /// <summary>
        /// Есть ещё страницы событий
        /// </summary>
        More = 2
    }
}
