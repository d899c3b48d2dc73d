/*
 * Enumerates four alarm categories with codes 0 through 3, each paired with an alarm_-prefixed
 * Description key.
 */
using System.ComponentModel;

namespace ArmCross.Models
{
    public enum AlarmType
    {
        [Description("alarm_security")]
        Security = 0,

        [Description("alarm_fire")]
        Fire = 1,

        [Description("alarm_medical")]
        Medical = 2,

        [Description("alarm_technological")]
        Technological = 3
    }
}
