namespace ArmCross.Services.BrushService
{
    /// <summary>
    /// Service created at start-up (Program.AppMain) and stopped with the others; no caller uses a member of it yet
    /// </summary>
    public class BrushService : IService
    {
        public bool HasReady { get; set; } = true;

        public void Stop()
        {
            HasReady = false;
        }
    }
}
