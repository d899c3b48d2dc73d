using ReactiveUI;

namespace ArmCross.Models
{
    /// <summary>
    /// Base of the models the views bind to (ReactiveUI change notification)
    /// </summary>
    public class ModelBase : ReactiveObject
    {
        public void RaisePropertyChanged(string propertyName)
        {
            IReactiveObjectExtensions.RaisePropertyChanged(this, propertyName);
        }
    }
}
