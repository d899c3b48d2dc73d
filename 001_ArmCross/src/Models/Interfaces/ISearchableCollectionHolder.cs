/*
 * Lets a holder of searchable items select one item that a search found.
 */
namespace ArmCross.Interfaces
{
    public interface ISearchableCollectionHolder
    {
        public void SelectFinded(ISearchable finded);
    }
}
