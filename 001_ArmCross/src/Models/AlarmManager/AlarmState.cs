namespace ArmCross.Models.AlarmManager
{
    /// <summary>
    /// Values 0 to 10 are working states and 21 to 23 are closed states. Values 11 to 20 are
    /// unused. ReviewProcessingState uses the same numbers for parallel states, so keep the two
    /// aligned if values are converted between them.
    /// </summary>
    public enum AlarmState
    {
        /// <summary>
        /// Новая 
        /// </summary>
        New = 0,

        /// <summary>
        /// Тревога отрабатывается на операторе
        /// </summary>
        WorkedOnOperator = 1,

        /// <summary>
        /// Тревога отправлена дежурному
        /// </summary>
        SendedToOfficer = 2,

        /// <summary>
        /// Тревога отрабатывается на дежурном 
        /// </summary>
        WorkedOnOfficer = 3,

        /// <summary>
        /// Отправили тревогу ГЗ
        /// </summary>
        SendedToAlarmGuard = 4,

        /// <summary>
        /// ГЗ запустила тревогу у себя
        /// </summary>
        WorkedOnAlarmGuard = 5,

        /// <summary>
        /// ГЗ прибыла
        /// </summary>
        ArriveAlarmGuard = 6,

        /// <summary>
        /// Вернули тревогу дежурному
        /// </summary>
        ReturnedToOfficer = 7,

        /// <summary>
        /// Отрабатывается дежурным после ГЗ 
        /// </summary>
        WorkedOnOfficerSpent = 8,

        /// <summary>
        /// ГЗ отработала на месте
        /// </summary>
        ActionAlarmGuard = 9,

        /// <summary>
        /// Тревога на груповщике
        /// </summary>
        WorkedDispatcher = 10,

        /// <summary>
        /// Дежурный закрыл тревогу, не отправляя ГЗ
        /// </summary>
        ClosedOnOfficerLessAlarmGuard = 21,

        /// <summary>
        /// Дежурный закрыл тревогу, отработанную на ГЗ
        /// </summary>
        ClosedOnOfficerWithAlarmGuard = 22,

        /// <summary>
        /// Оператор закрыл тревогу
        /// </summary>
        ClosedOnOperator = 23
    }
}
