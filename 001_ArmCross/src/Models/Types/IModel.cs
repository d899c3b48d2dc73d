/*
 * Generic contract for parsing a packet string into a value of type IType.
 */
namespace ArmCross.Models
{
    interface IModel<IType>
    {

        abstract public IType ParseModel(string packet);


    }
}
