/*
 * Code-behind for a section-deletion window that cannot be closed while its view model reports
 * Deleting.
 */
using System;
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views;

public class DeleteSectionWindow:Window
{
    public DeleteSectionWindow()
    {
        InitializeComponent();
        Closing += (sender, e) =>
        {
            // Closing is cancelled during deletion; otherwise a non-null DataContext is disposed
            // and must implement IDisposable.
            if ((DataContext as DeleteSectionViewModel)?.Deleting == true)
                e.Cancel = true;
            else
            if (DataContext != null)
                (DataContext as IDisposable).Dispose();
        };
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
