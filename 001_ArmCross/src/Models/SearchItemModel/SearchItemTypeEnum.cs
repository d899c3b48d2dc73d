using ArmCross.Services;
using System.ComponentModel;
using System.Data.SqlTypes;

namespace ArmCross.Models.SearchItemModel
{
    /// <summary>
    /// Перечень типов элемента поиска.
    /// </summary>
    public enum SearchItemTypeEnum
    {
        /// <summary>
        /// Объект.
        /// </summary>
        [Description("site")]
        Site = 0,

        /// <summary>
        /// Устройство.
        /// </summary>
        [Description("device")]
        Device = 1,

        /// <summary>
        /// Пользователь.
        /// </summary>
        [Description("user")]
        User = 2,

        /// <summary>
        /// Шлейф.
        /// </summary>
        [Description("section")]
        Section = 3,

        /// <summary>
        /// Зона.
        /// </summary>
        [Description("zone")]
        Zone = 4,

        /// <summary>
        /// Контракт.
        /// </summary>
        [Description("contract")]
        Contract = 5,

        /// <summary>
        /// Контрагент.
        /// </summary>
        [Description("contragent")]
        Contragent = 6,

        /// <summary>
        /// Домен.
        /// </summary>
        [Description("domain")]
        Domain = 7,

        /// <summary>
        /// Организация.
        /// </summary>
        [Description("organization")]
        Organization = 8
    }
}
