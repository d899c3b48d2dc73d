/*
 * Exposes a read-only Packet string.
 */
namespace ArmCross.Services.ResponseService.Responsers
{
	public interface IResponser
	{
		public string Packet { get; }

	}
}
