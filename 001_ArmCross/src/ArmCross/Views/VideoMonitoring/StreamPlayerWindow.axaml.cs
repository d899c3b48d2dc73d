/*
 * Loads its XAML and, once closed, disposes its DataContext when that object implements
 * IDisposable, ending whatever it holds.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.VideoMonitoring
{
    public class StreamPlayerWindow : Window
    {
        public StreamPlayerWindow()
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
