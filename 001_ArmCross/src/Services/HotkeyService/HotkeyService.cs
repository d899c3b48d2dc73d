/*
 * Defines FMod, bit flags for hotkey modifier keys, with each label in its Description. Combine
 * them with OR; for example, Ctrl | Shift is 6, and None is 0.
 */
using Avalonia.Input;
using System;
using System.ComponentModel;

namespace ArmCross.Services.HotkeyService
{
    [Flags]
    public enum FMod
    {
        [Description("")]
        None = 0,

        [Description("Alt")]
        Alt = 0b_0000_0001, // 1

        [Description("Ctrl")]
        Ctrl = 0b_0000_0010, // 2

        [Description("Shift")]
        Shift = 0b_0000_0100, // 4

        [Description("Win")]
        Windows = 0b_0000_1000, // 8
    }
}
