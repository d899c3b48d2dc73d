/*
 * Holds one response: a parsed model, a response type, and the packet text.
 */
using ArmCross.Models;

namespace ArmCross.Services.ResponseService
{
    public class ResponseActivePacket
    {
        public DozorEmptyResponseModel Model { get; set; }
        public ResponcePacketType Type { get; set; }
        public string Packet { get; set; }
    }
}
