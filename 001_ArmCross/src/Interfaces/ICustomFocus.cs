/*
 * Declares one hook that an implementer uses to apply its own focus handling.
 */
namespace ArmCross.Interfaces
{
    interface ICustomFocus
    {
        void CustomFocus();
    }
}
