/*
 * Reference task lifecycle of New, Requested and Finished, with implicit values 0 to 2.
 */
namespace ArmCross.Services.ReferenceService
{
    public enum ReferenceTaskState
    {
        New,

        Requested,

        Finished,
    }
}
