/*
 * Packet kinds: Response is 0 and the default, and IPC is 1.
 */
namespace ArmCross.Services.ResponseService
{
    public enum ResponcePacketType
    {
        Response,

        IPC
    }
}
