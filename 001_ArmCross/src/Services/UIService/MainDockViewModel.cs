/*
 * Dock root type that inherits all of its behavior from the Dock library's RootDock.
 */
using Dock.Model.Avalonia.Controls;

namespace ArmCross.Services.UIService
{
    public class MainDockViewModel : RootDock
    {
    }
}
