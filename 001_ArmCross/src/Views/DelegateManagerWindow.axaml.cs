/*
 * Code-behind for the delegate manager window; once it has closed it disposes a bound
 * DelegateManagerViewModel, and any other DataContext is left alone.
 */
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views;

public class DelegateManagerWindow:Window
{
    public DelegateManagerWindow()
    {
        InitializeComponent();
        Closed += DelegateManagerWindow_Closed;
    }

    private void DelegateManagerWindow_Closed(object? sender, System.EventArgs e)
    {
        if (DataContext is DelegateManagerViewModel dmvm)
        {
            dmvm.Dispose();
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
