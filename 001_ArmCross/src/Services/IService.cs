/*
 * Service contract with a Stop method and a settable HasReady flag.
 */
namespace ArmCross.Services
{
    public interface IService
    {
        public void Stop();

        public bool HasReady { get; set; }
    }
}
