/*
 * Internal marker interface that declares no members at all.
 */
namespace ArmCross.Interfaces
{
    interface IHotkeyWrap
    {
    }
}
