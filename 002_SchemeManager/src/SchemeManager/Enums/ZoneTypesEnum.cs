/*
 * Zone kinds with fixed values: Default is 0, SecurityHub is 1 and Door is 2.
 */
namespace SchemeManager.Enums
{
    public enum ZoneTypesEnum
    {
        Default = 0,
        SecurityHub = 1,
        Door = 2
    }
}
