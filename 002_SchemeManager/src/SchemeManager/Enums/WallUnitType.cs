/*
 * Kinds of unit placed on a wall: Window is 0 and Door is 1.
 */
namespace SchemeManager.Enums
{
    public enum WallUnitTypesEnum
    {
        Window,
        Door
    }
}
