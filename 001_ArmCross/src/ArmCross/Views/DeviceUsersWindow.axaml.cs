/*
 * Loads the device users window from XAML and disposes any data context while the window closes,
 * so the view model's lifetime ends with the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;
using System;

namespace ArmCross.Views
{
    public partial class DeviceUsersWindow : Window
    {
        public DeviceUsersWindow()
        {
            InitializeComponent();
            this.Closing +=  (sender,e)=>
            {
                if(DataContext!=null)(DataContext as IDisposable)!.Dispose();
            };
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
