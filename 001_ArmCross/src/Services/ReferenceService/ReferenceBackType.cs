/*
 * Single-member enum: Event is value 0 and so also the default.
 */
namespace ArmCross.Services.ReferenceService
{
    public enum ReferenceBackType
    {
        Event
    }
}
