/*
 * Enumerates five consecutive alarm guard states with codes 0 through 4. Each member carries a
 * Description attribute string.
 */
using ArmCross.Services;
using System.ComponentModel;

namespace ArmCross.Models.AlarmGuardModel
{
    public enum AlarmGuardEnum
    {
        [Description("agFree")]
        Free = 0x00,

        [Description("agOnWay")]
        OnWay = 0x01,

        [Description("agOnWayOfficer")]
        OnWayOfficer = 0x02,

        [Description("agArrival")]
        Arrival = 0x03,

        [Description("agArrivalOfficer")]
        ArrivalOfficer = 0x04,
    }
}
