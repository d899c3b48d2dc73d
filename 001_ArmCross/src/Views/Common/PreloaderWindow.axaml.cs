/*
 * Code-behind for a loading splash window. A 10 ms timer rebuilds a "loading" title with a cycling
 * count of dots and passes it through App.ShellService.AddAction to the PreloaderWindowViewModel.
 * The timer runs only while the window is open. The first time the window becomes visible it
 * centres itself on the screen or on its owner. Closing it before App.ShellService.PreloaderLoaded
 * is true logs the user out.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ArmCross.ViewModels;
using System;
using System.Timers;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using System.Threading.Tasks;
using Path = System.IO.Path;
using UserControl = Avalonia.Controls.UserControl;

namespace ArmCross.Views
{
    public class PreloaderWindow : Window
    {
        /// <summary>
        /// Cached on first use from DataContext inside the queued action.
        /// </summary>
        PreloaderWindowViewModel vm;
        private Image Gear_img { get; set; }
        private Timer Timer { get; set; }
        private double lastAngle = 0;
        /// <summary>
        /// Dot count in the title, cycling from 0 to 5.
        /// </summary>
        private int numberPoints = 0;
        /// <summary>
        /// Counts 10 ms ticks; every 50 ticks (about half a second) one dot is added.
        /// </summary>
        private int skipNumber = 0;
        /// <summary>
        /// Makes sure the window is centred only on the first time it becomes visible.
        /// </summary>
        private bool Done = false;

        public PreloaderWindow()
        {
            InitializeComponent();
            Gear_img = this.FindControl<Image>("img_gear");
            Opened += OnWindowOpened;
            Closed += OnWindowClosed;
            Timer = new Timer(10);
            Timer.AutoReset = true;
            Timer.Elapsed += OnTimerElapsed;
        }

        // Анимация и обновление title
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            skipNumber++;

            // Trace: ticks 1 to 49 leave the dot count alone; tick 50 adds a dot and resets the
            // tick counter.
            if (skipNumber == 50)
            {
                numberPoints++;
                skipNumber = 0;
            }
            string title = App.StringResourcesService["loading"];
            title += new string('.', numberPoints);
            
            // The five-dot title is built on this tick, then the count wraps, so the next title
            // has no dots.
            if (numberPoints == 5)
                numberPoints = 0;

            lastAngle += 0.1;
            // The Elapsed handler of System.Timers.Timer runs on a thread-pool thread, so the
            // view-model update is handed to ShellService rather than set here.
            App.ShellService.AddAction(() =>
            {
                if (vm == null) vm = DataContext as PreloaderWindowViewModel;
                vm.LoadingTitle = title;
            });
        }

        private void OnWindowOpened(object? sender, EventArgs e)
        {
            Timer.Start();
        }

        private void OnWindowClosed(object? sender, EventArgs e)
        {
            // Closing before loading has finished counts as cancelling and logs the user out.
            if (!App.ShellService.PreloaderLoaded)
                App.ShellService.Logout();
            Timer.Stop();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);

            IObservable<bool> IsVisibleObservable = this.GetObservable(IsVisibleProperty);

            IsVisibleObservable.Subscribe(value =>
            {
                if (value && !Done)
                {
                    Done = true;
                    CenterWindow();
                }
            });
        }

        private async void CenterWindow()
        {
            // With Manual placement the window keeps the position it was given.
            if (WindowStartupLocation == WindowStartupLocation.Manual) return;
            Avalonia.Platform.Screen screen = null;

            // Polls every millisecond until the window is attached to a screen, since
            // ScreenFromVisual can return null before that.
            while (screen == null)
            {
                await Task.Delay(1);
                screen = this.Screens.ScreenFromVisual(this);
            }

            if (WindowStartupLocation == WindowStartupLocation.CenterScreen)
            {
                int x = (int)Math.Floor((screen.Bounds.Width / 2) - (this.Bounds.Width / 2));
                // Example: screen 1920x1080, window 400x300 gives x = 960 - 200 = 760 and y =
                // floor(540 - 330/2) = 375; the extra 30 lifts the window slightly.
                int y = (int)Math.Floor((screen.Bounds.Height / 2) - ((this.Bounds.Height + 30) / 2));
                Position = new PixelPoint(x, y);
            }
            else if (WindowStartupLocation == WindowStartupLocation.CenterOwner)
            {
                Window pw = Owner as Window;
                if (pw != null)
                {
                    // Same formula, measured against the owner's size and offset by the owner's
                    // position; without an owner window nothing moves.
                    int x = (int)Math.Floor((pw.Bounds.Width / 2) - (this.Bounds.Width / 2) + pw.Position.X);
                    int y = (int)Math.Floor((pw.Bounds.Height / 2) - ((this.Bounds.Height + 30) / 2) + pw.Position.Y);
                    Position = new PixelPoint(x, y);
                }
            }
        }
    }
}
