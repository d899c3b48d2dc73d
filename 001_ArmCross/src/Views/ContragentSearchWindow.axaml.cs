/*
 * Code-behind for the contragent search window; pressing Enter in the search field runs Search on
 * the bound ContragentSearchViewModel.
 */
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views;

public class ContragentSearchWindow:Window
{
    public ContragentSearchWindow()
    {
        InitializeComponent();
    }

    private void Search_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is ContragentSearchViewModel cs)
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
