/*
 * Type tags for scheme objects, with fixed numeric values from 0 to 12 that object constructors
 * assign to Type.
 */
namespace SchemeManager.Enums
{
    public enum ObjectTypesEnum
    {
        Image = 0,
        Path = 1,
        Rectangle = 2,
        Line = 3,
        Wall = 4,
        Room = 5,
        Device = 6,
        Window = 7,
        Door = 8,
        Building = 9,
        Text = 10,
        Section = 11,
        Tip = 12
    }
}
