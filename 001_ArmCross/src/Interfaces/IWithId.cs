/*
 * Declares a GetId method that returns an unsigned 32-bit identifier.
 */
using ArmCross.Models;

namespace ArmCross
{
    public interface IWithId
    {
        uint GetId();
    }
}
