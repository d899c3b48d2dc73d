namespace ArmCross.Utils.CacheController
{
    /// <summary>
    /// Уровень ошибок кэш-сервиса
    /// </summary>
    public enum Result
    {
        /// <summary>
        /// Успешно
        /// </summary>
        Success = 0,
        /// <summary>
        /// Ok is an alias of Success; both are 0. ToString on 0 may return either name, so compare
        /// values, not names. Error codes run 1 to 11 and then jump to 255 for ErrorUnknown. Every
        /// named non-zero value is an error.
        /// </summary>
        Ok = Success,

        /// <summary>
        /// Операционная система не поддерживается
        /// </summary>
        ErrorUnsupportedOs = 1,

        /// <summary>
        /// Версия операционной системы не поддерживается
        /// </summary>
        ErrorUnsupportedOsVersion = 2,

        /// <summary>
        /// Ошибка выделения памяти. Не достаточно памяти в системе
        /// </summary>
        ErrorMemoryAllocation = 3,

        /// <summary>
        /// Ошибка освобождения памяти.
        /// </summary>
        ErrorMemoryDeallocation = 4,

        /// <summary>
        /// Ошибка разбора XML строки.
        /// </summary>
        ErrorParsing = 5,

        /// <summary>
        /// Ошибка подключения к базе данных
        /// </summary>
        ErrorConnectToDb = 6,

        /// <summary>
        /// Ошибка чтения из базы данных
        /// </summary>
        ErrorReadDb = 7,

        /// <summary>
        /// В базе данных нет данных
        /// </summary>
        ErrorReadDbNoData = 8,

        /// <summary>
        /// Ошибка записи в базу данных
        /// </summary>
        ErrorWriteDb = 9,

        /// <summary>
        /// Ошибка при вызове функции. Неверные или отсутствующие параметры.
        /// </summary>
        ErrorParameters = 10,

        /// <summary>
        /// Попытка записи объекта без привязки к внешей сущности
        /// </summary>
        ErrorNoOwnerObjectInDb = 11,

        /// <summary>
        /// Неизвестная ошибка
        /// </summary>
        ErrorUnknown = 255
    }
}
