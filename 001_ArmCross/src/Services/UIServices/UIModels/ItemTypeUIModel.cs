namespace ArmCross.Services.UIService.Models
{
    /// <summary>
    /// Values are implicit, 0 to 5, so default(ItemTypeUIModel) is Root, and an unset Type reads as
    /// Root.
    /// </summary>
    public enum ItemTypeUIModel
    {
        /// <summary>
        /// Корневая панель
        /// </summary>
        Root,

        /// <summary>
        /// Главная панель
        /// </summary>
        Main,

        /// <summary>
        /// Управляемая панель
        /// </summary>
        Proportional,

        /// <summary>
        /// Панель для окон
        /// </summary>
        Document,

        /// <summary>
        /// Разделитель панелей
        /// </summary>
        Splitter,

        /// <summary>
        /// Вспомогательная панель
        /// </summary>
        Wrapper
    }
}
