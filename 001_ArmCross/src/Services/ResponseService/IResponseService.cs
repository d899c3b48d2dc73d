/*
 * Response service contract with events before and after a response is handled, each passing a
 * VallalinEmptyResponseModel and the packet string. It also has a finish-empty event carrying a
 * type and a packet count that defaults to 0.
 */
using ArmCross.Models;
using System;

namespace ArmCross.Services.ResponseService
{
    public delegate void ResponseHandler(VallalinEmptyResponseModel response,String packet);

    public delegate void ResponseFinishEmptyHandler(string type, uint numberPackets = 0);

    public interface IResponseService
    {
		public event ResponseHandler BeforeResponseHandled;

		public event ResponseHandler AfterResponseHandled;

		public event ResponseFinishEmptyHandler OnFinishResponseEmpty;
    }
}
