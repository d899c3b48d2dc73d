/*
 * Reconnect progress codes passed to ReconnectStatusHandler; Fail is the only negative value.
 */
namespace ArmCross.Services.NetService
{
    public delegate void ReconnectStatusHandler(ReconnectStatus status);

    public enum ReconnectStatus
    {
        NoReconnected = 0,

        Start = 1,

        Connected = 2,

        Fail = -1
    }
}
