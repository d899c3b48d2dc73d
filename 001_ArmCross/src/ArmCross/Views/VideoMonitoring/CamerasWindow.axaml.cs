/*
 * Loads its XAML and, when it closes, disposes its DataContext if the DataContext implements
 * IDisposable.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.VideoMonitoring
{
    public class CamerasWindow : Window
    {
        public CamerasWindow()
        {
            InitializeComponent();
            Closed += (sender, e) => (DataContext as IDisposable)?.Dispose();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
