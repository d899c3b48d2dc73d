/*
 * Enumerates the twelve function keys F1–F12 with implicit values 0 through 11, so each value is
 * the key number minus one (F5 is 4). Description holds the key label.
 */
using System.ComponentModel;

namespace ArmCross.Services.HotkeyService
{
    public enum FButton
    {
        [Description("F1")]
        F1,

        [Description("F2")]
        F2,

        [Description("F3")]
        F3,

        [Description("F4")]
        F4,

        [Description("F5")]
        F5,

        [Description("F6")]
        F6,

        [Description("F7")]
        F7,

        [Description("F8")]
        F8,

        [Description("F9")]
        F9,

        [Description("F10")]
        F10,

        [Description("F11")]
        F11,

        [Description("F12")]
        F12,
    }
}
