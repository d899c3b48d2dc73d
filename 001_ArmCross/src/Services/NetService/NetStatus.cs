/*
 * Declares the network status codes passed, with an optional message, to NetStatusHandler
 * callbacks. Non-negative codes mark connection or auth progress; negative codes mark auth or
 * connection failures.
 */
using Avalonia.Controls;
using ArmCross.Views;

namespace ArmCross.Services.NetService
{
    public delegate void NetStatusHandler(NetStatus status, string? message = null);

    public enum NetStatus
    {
        NoConnected = 0,

        AuthSuccess = 1,

        Ok = 2,

        Reconnected = 3,

        AuthErrorGeneric = -1,

        AuthErrorUserNotActive = -2,

        AuthErrorUserNotExist = -3,

        AuthErrorUserRight = -4,

        AuthErrorWrongPassword = -5,

        ErrorConnectionReasonPing = -6,

        ErrorConnectionSocketException = -7,

        ErrorConnectionMaxAttempt = -8,

        // names other callers use for the same states
        ConnectionTimeout = ErrorConnectionReasonPing,

        /// <summary>
        /// Aliases equal the codes they name, so Disconnected == ErrorConnectionSocketException
        /// (-7). Using both as labels in one switch is a duplicate-case compile error.
        /// </summary>
        Disconnected = ErrorConnectionSocketException,

        ReconectError = ErrorConnectionMaxAttempt
    }
}
