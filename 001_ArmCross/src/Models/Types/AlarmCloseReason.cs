/*
 * Enumerates reasons for closing an alarm, each with a Description key. Values are explicit and
 * not contiguous, so casting to int gives fixed codes.
 */
using System.ComponentModel;

namespace ArmCross.Models
{
    public enum AlarmCloseReason
    {
        [Description("closedNoReason")]
        Default = 0,

        [Description("closedPass")]
        Pass = 1,

        [Description("closedArrive")]
        Arr = 2,

        [Description("closedArrManual")]
        ArrManual = 3,

        [Description("closedNeedHelp")]
        NeedHelp = 4,

        /// <summary>
        /// Codes jump from 4 to 11 here, and to 20 at the end. Codes 11–14 and 20 match
        /// ReviewProcessingState in both value and key, while 15 differs (KTS vs SquadCancel).
        /// </summary>
        [Description("closedByReasonFalseAlarm")]
        ClosedByReasonFalseAlarm = 11,

        [Description("closedByReasonUserGuilty")]
        ClosedByReasonUserGuilty = 12,

        [Description("closedByReasonArrest")]
        ClosedByReasonArrest = 13,

        [Description("closedByReasonStolen")]
        ClosedByReasonStolen = 14,

        [Description("closedByReasonKTS")]
        ClosedByReasonKTS = 15,

        [Description("closedByReasonDeviceBroken")]
        ClosedByReasonDeviceBroken = 16,

        [Description("closedByReasonNo")]
        ClosedByReasonNo = 20
    }
}
