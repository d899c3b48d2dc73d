/*
 * Declares a read-only string IndividualNumber for items that carry their own number.
 */
namespace ArmCross.Models
{
    public interface IIndividuallyNumbered
    {
        string IndividualNumber { get; }
    }
}
