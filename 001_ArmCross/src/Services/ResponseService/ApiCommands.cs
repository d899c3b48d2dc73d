using System.Linq;

namespace ArmCross.Services.ResponseService
{
    /// <summary>
    /// Command and event name strings. GetAttribute looks fields up by the constant name, not its
    /// value, so renaming a constant changes the lookup key even when the value stays the same.
    /// </summary>
    public static class ApiCommands
    {
        /// <summary>
        /// This value has no IPC_ prefix in either its name or its value, unlike the IPC events
        /// below.
        /// </summary>
        public const string CONNECTION_DROP         = "CONNECTION_DROP";
        //IPC команды
        public const string IPC_EVENT               = "EVENT";

        /// <summary>
        /// Событие о закрытии регламентных работ
        /// </summary>
        public const string IPC_AFFECT_RMV          = "AFFECT_RMV"; 
        
        /// <summary>
        /// For IPC events the value drops the IPC_ prefix: IPC_OPERATOR_UPD carries "OPERATOR_UPD".
        /// Matching on the wire uses the value, while GetAttribute uses "IPC_OPERATOR_UPD".
        /// </summary>
        public const string IPC_OPERATOR_UPD        = "OPERATOR_UPD";
        public const string IPC_OPERATOR_RMV        = "OPERATOR_RMV";
        public const string IPC_SITE_UPD            = "SITE_UPD";
        /// <summary>
        /// This value differs from IPC_SITE_UPD only by its suffix, so a match on the exact string
        /// is needed to tell them apart.
        /// </summary>
        public const string IPC_SITE_UPD_M          = "SITE_UPD_M";
        public const string IPC_SITE_RMV            = "SITE_RMV";
        public const string IPC_DEVICE_ADD          = "DEVICE_ADD";
        public const string IPC_DEVICE_RMV          = "DEVICE_RMV";
        public const string IPC_ORG_UPD             = "ORG_UPD";
        public const string IPC_ORG_RMV             = "ORG_RMV";
        /// <summary>
        /// Command results come back as an IPC event, separate from the request constants further
        /// down.
        /// </summary>
        public const string IPC_COMMAND_RESULT_UPD  = "COMMAND_RESULT_UPD";
        public const string IPC_SECTION_ZONE_UPD    = "SECTION_ZONE_UPD";
        public const string IPC_SECTION_ZONE_RMV    = "SECTION_ZONE_RMV";

        /// <summary>
        /// These events are separate from the DEVICE_ASSIGN_SITE and DEVICE_REVOKE_SITE requests. A
        /// request name and the event it triggers do not share a string.
        /// </summary>
        public const string IPC_DEVICE_SITE_UPD    = "DEVICE_SITE_UPD";
        public const string IPC_DEVICE_SITE_RMV    = "DEVICE_SITE_RMV";

        public const string IPC_DEVICE_FW_UPD       = "DEVICE_FW_UPD";

        public const string IPC_DOMAIN_UPD         = "DOMAIN_UPD";
        public const string IPC_DOMAIN_RMV         = "DOMAIN_RMV";

        /// <summary>
        /// Событие при регистрации/update/remove расширенных настроек устройства
        /// </summary>
        public const string IPC_DEVICE_SCRIPT_ADD   = "DEVICE_SCRIPT_ADD";
        public const string IPC_DEVICE_SCRIPT_UPD   = "DEVICE_SCRIPT_UPD";
        public const string IPC_DEVICE_SCRIPT_RMV   = "DEVICE_SCRIPT_RMV";
        
        /// <summary>
        /// These names lack the IPC_ prefix but sit with the IPC events. Their values equal their
        /// names, so either can be passed to GetAttribute.
        /// </summary>
        public const string DEVICE_EXTRA_ADD = "DEVICE_EXTRA_ADD";
        public const string DEVICE_EXTRA_UPD = "DEVICE_EXTRA_UPD";
        public const string DEVICE_EXTRA_RMV = "DEVICE_EXTRA_RMV";

        // Неисправность
        public const string IPC_MALFUNCTION_ADD = "MALFUNCTION_ADD";
        public const string IPC_MALFUNCTION_UPD = "MALFUNCTION_UPD";
        public const string IPC_MALFUNCTION_RMV = "MALFUNCTION_RMV";
        
        //Команды
        public const string ROLES_GET               = "ROLES_GET";
        public const string OPERATORS_BY_DEVICE     = "OPERATORS_BY_DEVICE";
        public const string ACTIONS_LOG             = "ACTIONS_LOG";
        public const string OPTIONS                 = "OPTIONS";    // получить опции сервера
        /// <summary>
        /// REFERENCE and REFERENCES differ by one letter. Compare them exactly, not by prefix.
        /// </summary>
        public const string REFERENCE               = "REFERENCE";  // получить справочник
        public const string REFERENCES               = "REFERENCES";  // получить список справочников
        public const string CLUSTERS                = "CLUSTERS";   // получить список доступных кластеров
        public const string LOCALES                 = "LOCALES";    // получить список доступных локализаций
        public const string COMMAND_SET             = "COMMAND_SET";    // запуск выполнения команд уже выполняющихся устройств


        // Организации //
        public const string ORGS            = "ORGS";   // получить список организаций
        public const string ORG             = "ORG";   // получить организацию
        public const string ORG_SET         = "ORG_SET";    // регистрация/обновление организации
        public const string ORG_DEL         = "ORG_DEL";    // удаление организации

        // Квартиры //
        public const string DOMAINS         = "DOMAINS";    // Получить список квартир
        public const string DOMAIN_SET      = "DOMAIN_SET"; // Регистрация/обновление данных квартиры
        public const string DOMAIN_DEL      = "DOMAIN_DEL"; // Удаление квартиры
        
        
        // Устройства //
        public const string DEVICES         = "DEVICES";    // Список устройств
        public const string DEVICE_ASSIGN_DOMAIN  = "DEVICE_ASSIGN_DOMAIN";
        public const string DEVICE_REVOKE_DOMAIN  = "DEVICE_REVOKE_DOMAIN";
        public const string DEVICE_ASSIGN_SITE    = "DEVICE_ASSIGN_SITE";
        public const string DEVICE_REVOKE_SITE    = "DEVICE_REVOKE_SITE";
        public const string DEVICE_USER_UPD       = "DEVICE_USER_UPD";
        public const string DEVICE_USER_SET       = "DEVICE_USER_SET";
        public const string DEVICE_USER_RMV       = "DEVICE_USER_RMV";
        public const string DEVICE_SITES          = "DEVICE_SITES";
        
        public const string DEVICES_IMPORT  = "DEVICES_IMPORT";

        // Пороговые уровни датчика температуры
        public const string TEMP_THRESHOLDS_GET = "TEMP_THRESHOLDS_GET";

        // Тревоги //
        public const string ALARMS          = "ALARMS";     // список тревог
        /// <summary>
        /// ALARM is a prefix of most of the values below. Any matching has to use the whole string,
        /// not StartsWith.
        /// </summary>
        public const string ALARM           = "ALARM";      // подробности о тревоге
        public const string ALARM_ADD       = "ALARM_ADD";  // регистрация нового постоянного типа тревоги
        public const string ALARM_UPD       = "ALARM_UPD";  // изменить параметры тревоги
        public const string ALARM_RMV       = "ALARM_RMV";  // удалить тип тревоги
        public const string ALARM_OPEN      = "ALARM_OPEN"; // открыть тревогу
        public const string ALARM_CLOSE     = "ALARM_CLOSE";    // закрыть тревогу
            
        // Причины закрытия тревог //
        public const string ALARM_CLOSE_REASONS             = "ALARM_CLOSE_REASONS";
        public const string ALARM_CLOSE_REASON_ADD          = "ALARM_CLOSE_REASON_ADD";
        /// <summary>
        /// Close reasons are deactivated, not removed; there is no _RMV constant in this group.
        /// </summary>
        public const string ALARM_CLOSE_REASON_DEACTIVATE   = "ALARM_CLOSE_REASON_DEACTIVATE";

        // Тревоги. События от устройств //
        public const string ALARM_EVENTS            = "ALARM_EVENTS";       // список событий
        public const string ALARMS_ACTIVITIES       = "ALARMS_ACTIVITIES";  // действия по тревогам

        // Выезды группы задержания //
        public const string ALARM_GUARDS        = "ALARM_GUARDS";       // получить список выездов
        public const string ALARM_GUARD_ADD     = "ALARM_GUARD_ADD";    // зарегистрировать новый выезд
        public const string ALARM_GUARD_UPD     = "ALARM_GUARD_UPD";    // обновить информацию о выезде
        public const string ALARM_GUARD_RMV     = "ALARM_GUARD_RMV";    // удалить выезд

        // Неисправности //
        public const string MALFUNCTIONS = "MALFUNCTIONS";                      // список неисправностей
        public const string MALFUNCTION_OPEN = "MALFUNCTION_OPEN";              // открыть неисправность 
        public const string MALFUNCTION_CLOSE = "MALFUNCTION_CLOSE";            // закрыть неисправность 
        public const string REPORT_MALFUNCTIONS = "REPORT_MALFUNCTIONS";        // отправка списка неисправностей на почту 
        public const string MALFUNCTIONS_ACTIVITIES = "MALFUNCTIONS_ACTIVITIES";// список действий по неисправностям 
        public const string MALFUNCTION_EVENTS = "MALFUNCTION_EVENTS";          // список событий при появлении неисправности






        // Реакции //
        public const string REVIEWS         = "REVIEWS";        // список всех регистрируемых реакций на события
        public const string REVIEW_OPEN     = "REVIEW_OPEN";    // открытие реакции
        public const string REVIEW_CLOSE    = "REVIEW_CLOSE";   // закрытие реакции
        /// <summary>
        /// The name and the value differ here: REVIEW_UPDATE carries "REVIEW_UPD". GetAttribute
        /// needs "REVIEW_UPDATE".
        /// </summary>
        public const string REVIEW_UPDATE   = "REVIEW_UPD";     // обновление реакции
        /// <summary>
        /// The name and the value differ here too: REVIEW_HISTORY carries "REVIEW_HIST".
        /// </summary>
        public const string REVIEW_HISTORY  = "REVIEW_HIST";    // вывод истории реакции

        // События //
        public const string EVENTS          = "EVENTS"; // События по всем объектам
        public const string EVENTS_DEVICE   = "EVENTS_DEVICE"; // События и тревоги по данному устройству
        public const string EVENTS_REPORT   = "EVENTS_REPORT"; // отправка информации о событиях на почту (формат html)

        // Операторы //
        public const string OPERATORS           = "OPERATORS";      // получить список всех операторов
        public const string OPERATOR_SET        = "OPERATOR_SET";   // зарегистрировать нового или изменить существующего оператора
        public const string OPERATOR_DEL        = "OPERATOR_DEL";   // удалить оператора
        public const string OPERATOR_DATA_SET   = "OPERATOR_DATA_SET";  // запись произвольных данных с привязкой к оператору
        public const string OPERATOR_DATA_DEL   = "OPERATOR_DATA_DEL";  // удаление данных оператора
        public const string OPERATOR_DATA_GET   = "OPERATOR_DATA_GET";  // получить данные оператора данного типа
        public const string OPERATOR_DATA_ALL   = "OPERATOR_DATA_ALL";  // полчить все данные, сохраненные для данного объекта

        // Геолокация //
        public const string LOCATION_SET            = "LOCATION_SET";            // занести информацию о текущем местоположении
        public const string LOCATION_GET            = "LOCATION_GET";            // получить текущее местоположение объекта
        public const string LOCATION_SUBSCRIBE      = "LOCATION_SUBSCRIBE";      // подписаться на отслеживание местоположения
        public const string LOCATION_SUBSCRIBES     = "LOCATION_SUBSCRIBES";     // список подписок
        public const string LOCATION_UNSUBSCRIBE = "LOCATION_UNSUBSCRIBE";  // отписаться от отслеживания местополжения
        public const string LOCATION_UNSUBSCRIBE_ALL = "LOCATION_UNSUBSCRIBE_ALL"; // отписаться от отслеживания местополжения всех объектов
        /// <summary>
        /// This is the only entry in the group that is an incoming notification rather than a
        /// request.
        /// </summary>
        public const string LOCATION_UPD = "LOCATION_UPD";  // LCS уведомление об обновлении местоположения

        public const string DEVICE_GET_TIMEOUT      = "DEVICE_GET_TIMEOUT"; // получить интрервал тестового сообщения
        public const string DEVICE_SET_TIMEOUT      = "DEVICE_SET_TIMEOUT"; // записать интервал тестового сообщения

        // Объекты //
        public const string SITES           = "SITES";          // Список объектов в БД с учетом роли и привязки устройств
        public const string SITE            = "SITE";           // Информация об объекте
        public const string SITE_SET        = "SITE_SET";       // Регистрация/изменение параметров объекта
        public const string SITE_DEL        = "SITE_DEL";       // Удаление объекта из БД

        // Делегирование //
        public const string DELEGATE_NEW    = "DELEGATE_NEW";   // Получить список пользователей, которым можно выдать делегированный доступ к определённому объекту
        /// <summary>
        /// Only the delegation grant goes through here. Arming and disarming themselves fall under
        /// the privilege group named in the note below.
        /// </summary>
        public const string DELEGATE_REQ    = "DELEGATE_REQ";   // Делегирование привилегий на взятие
        /*взятие/снятие осуществляется в группе PRIVILEGE_SITE_MANAGEMENT */
        public const string SITE_DELEGATES      = "SITE_DELEGATES"; // Список делегированных операторов на данном объекте
        public const string DELEGATE_REVOKE     = "DELEGATE_REVOKE";// Аннулирование делегированной привилегии 
        public const string DELEGATE_FORCE      = "DELEGATE_FORCE"; // Форсирование завершения действия делегированного пользователя
        public const string DELEGATED_SITE_USERS = "DELEGATED_SITE_USERS";


        // Объекты - Графика //
        public const string SITE_PLAN_GET   = "SITE_PLAN_GET";      // Получить графику объекта
        public const string ZONE_DEL        = "ZONE_DEL";           // Удаление зоны объекта
        
        // Расписания
        public const string SCHEDULE_PERIODS      = "SCHEDULE_PERIODS"; // получить параметры расписания
        public const string SCHEDULE_ADD          = "SCHEDULE_ADD";     // зарегистрировать расписание
        public const string SCHEDULES             = "SCHEDULES";        // список расписаний для пользователя
        public const string SCHEDULE_DEL          = "SCHEDULE_DEL";     // удалить расписание
        public const string SCHEDULE_ZONE_ASSIGN  = "SCHEDULE_ZONE_ASSIGN"; // привязать расписание к разделу/зоне

        // Отчёты //
        public const string REPORT_ALARMS       = "REPORT_ALARMS";  // Отчёт по тревогам
        
        // Обслуживание 
        
        // Аутсорсеры //
        public const string CONTRACTORS     = "CONTRACTORS";    // cписок обслуживающих организаций
        public const string CONTRACTOR_SET  = "CONTRACTOR_SET"; // регистрация обслуживающей организации
        public const string CONTRACTOR_UPD  = "CONTRACTOR_UPD"; // обновление обслуживающей организации
        /// <summary>
        /// _DEL disables and _RMV deletes, so the two values must not be swapped. The same pairing
        /// is used for contracts.
        /// </summary>
        public const string CONTRACTOR_DEL  = "CONTRACTOR_DEL"; // отключение обслуживающей организации
        public const string CONTRACTOR_RMV  = "CONTRACTOR_RMV"; // удаление обслуживающей организации
        
        // Контракты //
        public const string CONTRACTS       = "CONTRACTS";      // список типов контрактов
        public const string CONTRACT_SET    = "CONTRACT_SET";   // регистрация типа контракта
        public const string CONTRACT_UPD    = "CONTRACT_UPD";   // обновление типа контракта
        public const string CONTRACT_DEL    = "CONTRACT_DEL";   // отключение типа контракта
        public const string CONTRACT_RMV    = "CONTRACT_RMV";   // удаление типа контракта
        
        
        // Сессии
        public const string OPERATOR_SAFE_SESSION = "OPERATOR_SAFE_SESSION";

        
        // Сценарии //
        public const string SCRIPTS             = "SCRIPTS";            // список сценариев
        public const string SCRIPT_SET          = "SCRIPT_SET";         // регистрация нового сценария
        public const string SCRIPT_DEL          = "SCRIPT_DEL";         // удаление сценария
        public const string LIBRARY_SCRIPTS     = "LIBRARY_SCRIPTS";    // список библиотечных сценариев
        public const string LIBRARY_SCRIPT_IMPORT = "LIBRARY_SCRIPT_IMPORT"; // импортировать сценарий из библиотеки
        public const string SCRIPTS_EXTRA       = "SCRIPTS_EXTRA";      // список расширенных настроек устройств


        




        // Виртуальный «умный» домашний контроллер //
        public const string VCMK_SET    = "VCMK_SET"; // зарегистрировать ВСДК (Воиртуальный смарт домашний контроллер)
        public const string VCMK_DEL    = "VCMK_DEL"; // удалить ВСДК
        public const string VCMK_GET    = "VCMK_GET"; // получить описание ВСДК
        public const string VCMK_UPDATE = "VCMK_UPDATE"; // обновить описание ВСДК


        // Справочники и языковые ресурсы //
        public const string DIRECTORY_TYPES     = "DIRECTORY_TYPES";
        public const string DIRECTORY           = "DIRECTORY";
        public const string LOCALES_ALL         = "LOCALES_ALL";
        public const string DIRECTORY_ALL       = "DIRECTORY_ALL";
        /// <summary>
        /// The constant is abbreviated but the value is spelled out: LANG_RES_SET carries
        /// "LANG_RESOURCE_SET". The same applies to _GET and _DEL.
        /// </summary>
        public const string LANG_RES_SET        = "LANG_RESOURCE_SET";
        public const string LANG_RES_GET        = "LANG_RESOURCE_GET";
        public const string LANG_RES_DEL        = "LANG_RESOURCE_DEL";
        public const string DIRECTORY_TYPE_ADD  = "DIRECTORY_TYPE_ADD";
        public const string DIRECTORY_TYPE_DEL  = "DIRECTORY_TYPE_DEL";
        public const string DIRECTORY_RES_SET   = "DIRECTORY_RES_SET";
        public const string DIRECTORY_RES_DEL   = "DIRECTORY_RES_DEL";

        public const string SURGARD_ARM_GET     = "SURGARD_ARM_GET";
        public const string SURGARD_ARM_SET     = "SURGARD_ARM_SET";
        public const string SURGARD_ARM_DEL     = "SURGARD_ARM_DEL";

        public const string DISTRICTS       = "DISTRICTS";          // К-во районов в базе

        public const string FILES           = "FILES";          // Список используемых файлов
        public const string FILE_ADD        = "FILE_ADD";       // Добавить файл
        public const string FILE_DEL        = "FILE_DEL";       // Удалить файл


        public const string IV_GET_TOKEN        = "IV_GET_TOKEN";       // Получить/обновить токен
        public const string IV_GET_RELATIONS    = "IV_GET_RELATIONS";   // Получить список пользователей и их разрешений
        public const string IV_DEL_USER         = "IV_DEL_USER";           // Удалить пользователя
        public const string IV_BIND_CAM         = "IV_BIND_CAM";        // Привязать устройство к пользователю
        public const string IV_DEL_RELATION     = "IV_DEL_RELATION";    // Удалить связь между пользователем и устройством

        public const string SEND_PANIC          = "SEND_PANIC";         // Паника

        public const string NOTE_SET            = "NOTE_SET";           // Вести запись


        /// <summary>
        /// Получить атрибут команды
        /// </summary>
        /// <typeparam name="T"> Тип атрибута </typeparam>
        /// <param name="_name"> Название команды </param>
        /// <returns> Строка с значением атрибута </returns>
        public static string GetAttribute<T>(this string _name) where T : System.Attribute
        {
            // Type.GetField(string) is case-sensitive and sees public fields only. An unknown name
            // gives null and no exception. Example: "IPC_SITE_UPD" resolves, but "SITE_UPD" does
            // not.
            var command = typeof(ApiCommands).GetField(_name)?.GetCustomAttributesData().FirstOrDefault(t2 => t2.AttributeType == typeof(T));

            // Returns the first constructor argument of the first attribute of type T, as a
            // string. It returns null when the field is missing, the attribute is absent, or the
            // attribute has no constructor arguments.
            return command != null ? command.ConstructorArguments.FirstOrDefault().Value?.ToString() : null;
        }
    }
}
