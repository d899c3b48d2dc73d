/*
 * Drives an alarm alert window: picks its colour from configuration and starts a one-shot timer
 * whose expiry queues closing of the window through the shell service.
 */
using System;
using System.Timers;

namespace ArmCross.ViewModels
{
    public class AlarmAlertViewModel : ViewModelBase
    {
        public Timer timer;

        public string Title { get; set; }

        public int ToLeft { get; set; }

        public string Color { get; set; }

        public AlarmAlertViewModel(string title, string color)
        {
            Title = "Тревога!";

            ToLeft = 10;

            if (App.ConfigurationService.Alarm_AlarmAlertColor)
                Color = color;
            else
                Color = "#E53935";

            // Seconds from configuration become milliseconds, so 5 gives 5000; AutoReset false
            // makes the timer fire once.
            timer = new Timer(App.ConfigurationService.Alarm_AlarmAlertTime * 1000) { AutoReset = false };
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed is raised on a thread-pool thread, so the close is queued through AddAction
            // rather than called here.
            App.ShellService.AddAction(new Action(() => (UserControl as Views.AlarmMonitor.Manager.AlarmAlertWindow).Close()));
        }
    }
}
