/*
 * Window for revoking a device from a site. Its code loads the markup and disposes the data
 * context, if any, while the window is closing.
 */
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;
using System.ComponentModel;

namespace ArmCross.Views
{
    public class RevokeDeviceFromSiteWindow : Window
    {
        public RevokeDeviceFromSiteWindow()
        {
            InitializeComponent();
            this.Closing += Window_Closing;
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (DataContext != null) (DataContext as IDisposable).Dispose();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
