/*
 * Enumerates four malfunction actions with spaced codes 0, 20, 100 and 101, each carrying a
 * Description key.
 */
using ArmCross.Services;
using System.ComponentModel;

namespace ArmCross.Models
{
    public enum MalfunctionActionEnum
    {
        [Description("opened")]
        Open = 0,

        [Description("canceled")]
        Cancel = 20,

        [Description("shuttedDownMalf")]
        ShutDown = 100,

        [Description("logedMalf")]
        Log = 101
    }
}
