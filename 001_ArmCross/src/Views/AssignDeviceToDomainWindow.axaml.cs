/*
 * Assign-device-to-domain window that loads its XAML and disposes its DataContext when closing.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;
using System;
using ArmCross.Utils.CustomControls.MessageBoxControl;

namespace ArmCross.Views
{
    public class AssignDeviceToDomainWindow : Window
    {
        public AssignDeviceToDomainWindow()
        {
            this.InitializeComponent();
            // Runs on Closing, before the window is gone; a non-null DataContext is expected to
            // implement IDisposable.
            Closing += (sender, e) => { if (DataContext != null) (DataContext as IDisposable).Dispose(); };
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
