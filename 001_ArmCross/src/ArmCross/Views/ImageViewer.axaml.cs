/*
 * Image viewer window that disposes its data context as it closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;
using Avalonia.Input;
using System;

namespace ArmCross.Views
{
    public partial class ImageViewer : Window
    {
        public ImageViewer()
        {
            InitializeComponent();
            Closing+=ImageViewer_Closing;
        }

        private void ImageViewer_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // The type test skips disposal when the DataContext is null or not IDisposable, so
            // closing works whatever the data context's type.
            if(DataContext!=null && DataContext is IDisposable)
            {
                (DataContext as IDisposable)!.Dispose();
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
