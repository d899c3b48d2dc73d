/*
 * Context object carrying a single flag, CanClose, which starts out true.
 */
namespace ArmCross.Services.UIService
{
    public class UIDockContext
    {
        public bool CanClose { get; set; } = true;
    }
}
