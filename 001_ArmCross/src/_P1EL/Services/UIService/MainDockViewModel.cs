using Dock.Model;
using Dock.Model.Controls;

namespace ArmCross.Services.UIService
{
    public class MainDockViewModel : RootDock
    {
        public override IDockable Clone()
        {
            MainDockViewModel dock = new MainDockViewModel();

            Dock.Model.CloneHelper.CloneDockProperties(this, dock);
            Dock.Model.CloneHelper.CloneRootDockProperties(this, dock);

            return dock;
        }
    }
}
