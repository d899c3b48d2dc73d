/*
 * Loads the delegation window's XAML and, when the window closes, disposes its
 * AcceptDelegationViewModel; a DataContext of any other type is left untouched.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;
using System;

namespace ArmCross.Views
{
    public class AcceptDelegationWindow : Window
    {
        public AcceptDelegationWindow()
        {
            InitializeComponent();
            Closed += AcceptDelegationWindow_Closed;
        }

        private void AcceptDelegationWindow_Closed(object? sender, EventArgs e)
        {
            var vm = DataContext as AcceptDelegationViewModel;
            if (vm != null)
            {
                vm.Dispose();
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
