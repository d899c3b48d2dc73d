/*
 * Declares one Update method whose argument is itself an IUpdateable.
 */
using ArmCross.Models;

namespace ArmCross
{
    public interface IUpdateable
    {
        public void Update(IUpdateable updateable);
    }
}
