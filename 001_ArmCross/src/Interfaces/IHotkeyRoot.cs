/*
 * Lets an implementer return its hotkey entries as a list through one method.
 */
using ArmCross.Services.HotkeyService;
using System.Collections.Generic;

namespace ArmCross.Interfaces
{
    interface IHotkeyRoot
    {
        List<HotkeyEntry> GetHotkeys();
    }
}
