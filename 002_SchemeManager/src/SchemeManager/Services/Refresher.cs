/*
 * Asks the manager to redraw by invoking its Invalidate delegate. When none is assigned, Refresh
 * does nothing.
 */
namespace SchemeManager.Services
{
    public class Refresher
    {
        private readonly Manager manager;

        public Refresher(Manager manager)
        {
            this.manager = manager;
        }

        public void Refresh()
        {
            manager.Invalidate?.Invoke();
        }
    }
}
