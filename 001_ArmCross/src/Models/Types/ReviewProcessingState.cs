using System.ComponentModel;
using ArmCross.Services;

namespace ArmCross.Models
{
    /// <summary>
    /// Изменяет своё состояние в зависимости от процесса отработки тревоги
    /// </summary>
    public enum ReviewProcessingState
    {
        /// <summary>
        /// Прибор только был зарегистрирован
        /// </summary>
        [Description("stateNew")]
        New = 0,

        /// <summary>
        /// Тревога отрабатывается оператором
        /// </summary>
        [Description("stateInProcessingByOperator")]
        InProcessingByOperator = 1,

        /// <summary>
        /// Тревога была направлена дежурному
        /// </summary>
        [Description("stateForwardedToOfficer")]
        ForwardedToOfficer = 2,

        /// <summary>
        /// Тревога отрабатывается дежурным
        /// </summary>
        [Description("stateInProcessingByOfficer")]
        InProcessingByOfficer = 3,

        /// <summary>
        /// Тревога была направлена группе задержания
        /// </summary>
        [Description("stateForwerdedToPoliceTroop")]
        ForwerdedToPoliceTroop = 4,

        /// <summary>
        /// Тревога отрабатывается группой задержания
        /// </summary>
        [Description("stateProcessingByPoliceTroop")]
        ProcessingByPoliceTroop = 5,

        /// <summary>
        /// Тревога была отработана группой задержания
        /// </summary>
        [Description("stateProcessedByPoliceTroop")]
        ProcessedByPoliceTroop = 6,

        /// <summary>
        /// Тревога была возвращена дежурному
        /// </summary>
        [Description("stateReturnedToOfficer")]
        ReturnedToOfficer = 7,

        /// <summary>
        /// Тревога отрабатывается дежурным после возврата
        /// </summary>
        [Description("stateProcessingByOfficerAfterReturn")]
        ProcessingByOfficerAfterReturn = 8,

        /// <summary>
        /// Запущено репортирование, создана тревога на структуре
        /// </summary>
        [Description("statePoliceTroopAction")]
        PoliceTroopAction = 9,

        /// <summary>
        /// Человек на связи одной из патрульных групп
        /// </summary>
        [Description("stateProcessingBySquadDispatcher")]
        ProcessingBySquadDispatcher = 10,

        /// <summary>
        /// Values 11 to 15 and 20 are close reasons, and 16 to 19 are unused. They match
        /// AlarmCloseReason by number, except 15, which there is ClosedByReasonKTS. Values 0 to 10
        /// and 21 to 23 parallel AlarmState, so keep both enums numbered alike if values are
        /// converted between them.
        /// </summary>
        [Description("closedByReasonFalseAlarm")]
        ClosedByReasonFalseAlarm = 11,

        [Description("closedByReasonUserGuilty")]
        ClosedByReasonUserGuilty = 12,

        [Description("closedByReasonArrest")]
        ClosedByReasonArrest = 13,

        [Description("closedByReasonStolen")]
        ClosedByReasonStolen = 14,

        [Description("closedByReasonSquadCancel")]
        ClosedByReasonSquadCancel = 15,

        [Description("closedByReasonNo")]
        ClosedByReasonNo = 20,

        /// <summary>
        /// Тревота была закрыта дежурным
        /// </summary>
        [Description("closedByOfficer")]
        ClosedByOfficer = 21,

        /// <summary>
        /// Тревота была закрыта дежурным после отработки группой задержания
        /// </summary>
        [Description("closedByOfficerAfterGZ")]
        ClosedByOfficerAfterGZ = 22,

        /// <summary>
        /// Тревога была закрыта оператором
        /// </summary>
        [Description("closedByOperator")]
        ClosedByOperator = 23
    }
}
