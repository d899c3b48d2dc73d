/*
 * Request contract with one method that takes any request as a string.
 */
using System;

namespace ArmCross.Services.RequestService
{
    interface IRequestService
    {
        void AnyRequest(String request);
    }
}
