namespace ArmCross.Models
{
    /// <summary>
    /// Способ фильтрации журнала событий
    /// </summary>
    public enum EventsViewerFilteringMethod
    {
        /// <summary>
        /// The members are 0, 1 and 2 in this order; reordering them changes the values.
        /// </summary>
        Separated,
        Global,
        Combined
    }
}
