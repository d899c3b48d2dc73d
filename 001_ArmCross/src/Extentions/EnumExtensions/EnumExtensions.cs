using System;
using ArmCross.Utils;

namespace ArmCross.Extentions.EnumExtensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Текст [Description] значения перечисления (или его имя)
        /// </summary>
        public static string GetEnumDescription(this Enum value) => value.GetDescription();
    }
}
