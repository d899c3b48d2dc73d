/*
 * Declares one method that selects the implementer's first item.
 */
namespace ArmCross.Interfaces
{
    public interface ISelectFirst
    {
        public void SelectFirstItem();
    }
}
