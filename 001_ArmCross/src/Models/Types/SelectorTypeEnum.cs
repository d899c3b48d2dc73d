/*
 * Names two selector modes: Single has value 0 and Multiple has value 1.
 */
using System;

namespace ArmCross.Models
{
    [Flags]
    public enum SelectorTypeEnum
    {
        Single,
        Multiple
    }
}
