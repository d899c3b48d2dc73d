/*
 * Code-behind for a section-creation window that disposes its DataContext while the window is
 * closing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views;

public class CreateSectionWindow:Window
{
    public CreateSectionWindow()
    {
        InitializeComponent();
        Closing += (sender, e) =>
        {
            // The DataContext is cast to IDisposable, so it must implement it.
            if (DataContext != null)
                (DataContext as IDisposable).Dispose();
        };
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
