/*
 * Exposes, through a read-only property, the Avalonia DataGrid that an implementing control
 * contains.
 */
using Avalonia.Controls;

namespace ArmCross.Interfaces
{
    public interface IWithGrid
    {
        DataGrid GridInControl { get; }
    }
}
