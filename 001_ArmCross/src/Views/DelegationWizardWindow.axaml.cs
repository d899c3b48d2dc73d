/*
 * Code-behind for a window that only loads its XAML markup and adds no behaviour of its own.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views;

public class DelegationWizardWindow:Window
{
    public DelegationWizardWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
