/*
 * Polls an ICacheController on a System.Timers.Timer and signals IsEndedEvent when the wait is
 * over. The constructor only configures the timer. Start records StartTime, sets EndTime to
 * TimeToRequest milliseconds later and starts the ticks. Each tick stores the controller's state
 * in CacheState and then decides whether to stop.
 */
using ArmCross.Utils.CacheController.Interfaces;
using System;
using System.Threading;
using System.Timers;

namespace ArmCross.Utils.CacheController
{
    public class ResponseTimer
    {
        public ICacheController Controller { get; private set; }
        public double TimeToRequest { get; private set; }
        public double Period { get; private set; }
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }

        public AutoResetEvent IsEndedEvent { get; private set; }
        public ICacheController.State CacheState { get; private set; }

        private System.Timers.Timer timer;

        public ResponseTimer(ICacheController controller, double period, double timeToRequest, bool isNeedToRiseRepeatedly)
        {
            Controller = controller;
            TimeToRequest = timeToRequest;
            Period = period;
            IsEndedEvent = new AutoResetEvent(false);
            timer = new System.Timers.Timer(Period);
            timer.AutoReset = isNeedToRiseRepeatedly;
        }

        public void Start()
        {
            timer.Elapsed += ResponseTimeElapsed;
            StartTime = DateTime.Now;
            EndTime = StartTime.AddMilliseconds(TimeToRequest);
            timer.Start();
        }

        public void Stop() => timer.Stop();

        private void ResponseTimeElapsed(object sender, ElapsedEventArgs e)
        {
            CacheState = Controller.GetState();
            // A one-shot timer ends on its first tick. A repeating timer ends when the state is
            // Started or when a tick comes after EndTime. For example, with Period 500 and
            // TimeToRequest 2000, polling runs about every 500 ms until the state is Started or
            // the first tick more than two seconds after Start.
            if (!(timer.AutoReset && CacheState != ICacheController.State.Started) || e.SignalTime > EndTime)
            {
                Stop();
                IsEndedEvent.Set();
            }
        }

    }
}
