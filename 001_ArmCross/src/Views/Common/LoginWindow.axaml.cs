/*
 * Login window loaded from XAML. It switches between the panels named loginView and optionsView,
 * so either call leaves exactly one of them visible. Closing the window in any way notifies the
 * shell service through ClosedLoginWindow. FindControl needs both names to exist in the XAML.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views
{
    public class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            Closed += OnLoginWindowClosed;
        }

        private void OnLoginWindowClosed(object? sender, EventArgs e)
        {
            App.ShellService.ClosedLoginWindow();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public void ShowLoginView()
        {
            this.FindControl<StackPanel>("optionsView").IsVisible = false;
            this.FindControl<StackPanel>("loginView").IsVisible = true;
        }

        public void ShowOptionsView()
        {
            this.FindControl<StackPanel>("loginView").IsVisible = false;
            this.FindControl<StackPanel>("optionsView").IsVisible = true;
        }
    }
}
