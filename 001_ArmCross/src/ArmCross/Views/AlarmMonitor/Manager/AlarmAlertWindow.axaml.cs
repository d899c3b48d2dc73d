/*
 * Alert window that loads its XAML and centres itself once, the first time it becomes visible. Any
 * key press or pointer press closes it.
 */
using System;
using System.Threading.Tasks;
using ArmCross.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using ReactiveUI;

namespace ArmCross.Views.AlarmMonitor.Manager
{
    public class AlarmAlertWindow : Window
    {
        /// <summary>
        /// Set on the first visible notification, so centring happens only once.
        /// </summary>
        private bool Done = false;
        public AlarmAlertWindow()
        {
            InitializeComponent();

        }
        
        private async void CenterWindow()
        {
            if (WindowStartupLocation == WindowStartupLocation.Manual)
            {
                return;
            }

            // Polls every millisecond until the window is attached to a screen, because
            // ScreenFromVisual returns null before that.
            Screen screen = null;
            while (screen is null)
            {
                await Task.Delay(1);
                screen = Screens.ScreenFromVisual(this);
            }

            if (WindowStartupLocation == WindowStartupLocation.CenterScreen)
            {
                // Example: screen width 1920 and window width 400 give x = 760. For y, 30 is added
                // to the window height before halving, which moves the window 15 pixels higher.
                var x = (int)Math.Floor((screen.Bounds.Width / 2) - (Bounds.Width / 2));
                var y = (int)Math.Floor((screen.Bounds.Height / 2) - ((Bounds.Height + 30) / 2));
                Position = new PixelPoint(x, y);
            }
            else if (WindowStartupLocation == WindowStartupLocation.CenterOwner)
            {
                // CenterOwner does nothing when there is no owner Window.
                var pw = Owner as Window;
                if (pw is not null)
                {
                    var x = (int)Math.Floor((pw.Bounds.Width / 2) - (Bounds.Width / 2) + pw.Position.X);
                    var y = (int)Math.Floor((pw.Bounds.Height / 2) - ((Bounds.Height + 30) / 2) + pw.Position.Y);
                    Position = new PixelPoint(x, y);
                }
            }
        }
        
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);

            var visibilityObs = this.GetObservable(IsVisibleProperty);
            visibilityObs.Subscribe(value =>
            {
                if (value && !Done)
                {
                    Done = true;
                    CenterWindow();
                }
            });

        }

        /// <summary>
        /// Both input handlers close the window, whatever key or button was used.
        /// </summary>
        private void InputElement_OnKeyDown(object? sender, KeyEventArgs e)
        {
            Close();
        }

        private void InputElement_OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            Close();
        }
    }
}
