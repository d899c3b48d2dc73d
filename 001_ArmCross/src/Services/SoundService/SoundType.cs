using ArmCross.Models;

namespace ArmCross.Services.SoundService
{
    /// <summary>
    /// Values are implicit, 0 to 8, so default(SoundType) is AlarmSound. Inserting a member shifts
    /// every later value, which changes the meaning of any value stored as a number.
    /// </summary>
    public enum SoundType
    {
        /// <summary>
        /// Звук тревоги
        /// </summary>
        AlarmSound,

        /// <summary>
        /// Звук потери соединения с сервером
        /// </summary>
        DisconnectSound,

        /// <summary>
        /// Звук длительной отработки тревоги
        /// </summary>
        LongProcessingSound,

        /// <summary>
        /// Звук возникновения неисправности
        /// </summary>
        FaultSound,

        /// <summary>
        /// Звук возникновения тамперной тревоги
        /// </summary>
        SabotageSound,

        /// <summary>
        /// Звук постановки на охрану
        /// </summary>
        ArmSound,

        /// <summary>
        /// Звук снятия с охраны
        /// </summary>
        DisarmSound,

        /// <summary>
        /// Звук изменения состояния устройства (постановка, снятие с охраны и пр.)
        /// </summary>
        WarningSound,

        /// <summary>
        /// Звук - устройство не готово к постановке на охрану 
        /// </summary>
        NotReady
    }
}
