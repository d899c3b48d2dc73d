/*
 * Modifier keys stored as separate bits, so they combine: Shift | Ctrl is 5.
 */
namespace SchemeManager.Enums
{
    public enum ShortcutStates
    {
        None = 0,
        Shift = 1,
        Alt = 2,
        Ctrl = 4
    }
}
