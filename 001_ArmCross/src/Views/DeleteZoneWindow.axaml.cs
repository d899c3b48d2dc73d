/*
 * Code-behind for a zone-deletion window that cannot be closed while its view model reports
 * Deleting.
 */
using System;
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views;

public class DeleteZoneWindow:Window
{
    public DeleteZoneWindow()
    {
        InitializeComponent();
        Closing += (sender, e) =>
        {
            // While Deleting is true, closing is cancelled; otherwise a non-null DataContext is
            // disposed as IDisposable.
            if ((DataContext as DeleteZoneViewModel)?.Deleting == true)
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
