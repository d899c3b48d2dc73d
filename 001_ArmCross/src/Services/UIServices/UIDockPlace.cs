/*
 * Three dock locations for UI panels: LeftTop, RightTop and Bottom.
 */
namespace ArmCross.Services.UIService
{
    public enum UIDockPlace
    {
        LeftTop,

        RightTop,

        Bottom
    }
}
