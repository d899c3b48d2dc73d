/*
 * Code-behind for the contract search window; pressing Enter in the search field runs Search on
 * the bound ContractSearchViewModel.
 */
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views;

public class ContractSearchWindow:Window
{
    public ContractSearchWindow()
    {
        InitializeComponent();
    }

    private void Search_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is ContractSearchViewModel cs)
            {
                cs.Search();
            }
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
