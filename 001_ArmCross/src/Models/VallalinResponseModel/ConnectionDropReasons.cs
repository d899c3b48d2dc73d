namespace ArmCross.Models.VallalinResponseModel
{
    /// <summary>
    /// Определяет причину обрыва связи с сервером
    /// </summary>
    public enum ConnectionDropReasons
    {
        /// <summary>
        /// Выход пользователя
        /// </summary>
        CommonReason = 0,

        /// <summary>
        /// Кто-то подключился к серверу под текущей учётной записью
        /// </summary>
        OtherUserConnection = 1,

        /// <summary>
        /// Данные пользователя были обновлены
        /// </summary>
        UserUpdate = 2,

        /// <summary>
        /// Проблемы сетевого подключения
        /// </summary>
        NetworkProblem = 3
    }
}
