using System.Collections.Generic;
using System.Threading;

namespace ArmCross.Services.ThreadService
{
    /// <summary>
    /// The worker threads of the services (net, shell, cache, references). They are foreground threads:
    /// Stop() turns the ones still running into background ones so that the process can end.
    /// </summary>
    public class ThreadService : IService
    {
        private readonly List<Thread> threads = new List<Thread>();

        public bool HasReady { get; set; }

        public void AddThread(Thread thread)
        {
            lock (threads) threads.Add(thread);
        }

        public void RemoveThread(Thread thread)
        {
            lock (threads) threads.Remove(thread);
        }

        public void Start()
        {
            HasReady = true;
        }

        public void Stop()
        {
            HasReady = false;
            lock (threads)
            {
                foreach (var thread in threads)
                    if (thread.IsAlive) thread.IsBackground = true;
            }
        }
    }
}
