namespace ArmCross.Models
{
    /// <summary>
    /// Область окна с вкладками
    /// </summary>
    public enum TabLocation
    {
        /// <summary>
        /// The members are 0 to 3 in this order; reordering them changes the values.
        /// </summary>
        Left,
        Top,
        Right,
        Bottom
    }
}
