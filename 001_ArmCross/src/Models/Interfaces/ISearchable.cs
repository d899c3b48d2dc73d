/*
 * Contract for items that test a text criterion, optionally as a whole word, and expose their
 * SearchItemModel.
 */
using ArmCross.Models.SearchItemModel;

namespace ArmCross.Interfaces
{
    public interface ISearchable
    {
        public bool IsMatch(string criterion, bool isWholeWord);

        public SearchItemModel SearchItem { get; }
    }
}
