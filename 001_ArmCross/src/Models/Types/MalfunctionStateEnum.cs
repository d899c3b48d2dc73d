/*
 * Enumerates malfunction states 0 through 3. Loged and ShuttedDown reuse the Description keys of
 * MalfunctionActionEnum's Log and ShutDown.
 */
using ArmCross.Services;
using System.ComponentModel;

namespace ArmCross.Models
{
    public enum MalfunctionStateEnum
    {
        [Description("newMalf")]
        New = 0,

        [Description("stateInProcessingByOperator")]
        InProcessingByOperator = 1,

        [Description("logedMalf")]
        Loged = 2,

        [Description("shuttedDownMalf")]
        ShuttedDown = 3
    }
}
