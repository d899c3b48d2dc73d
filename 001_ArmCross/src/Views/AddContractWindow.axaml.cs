/*
 * Window code-behind that, whenever its DataContext becomes an UpdateContractViewModel, gives that
 * view model a reference to the window and then has it attach its UI events.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;
using System;
using ArmCross.Utils.CustomControls.MessageBoxControl;

namespace ArmCross.Views
{
    public class AddContractWindow : Window
    {
        public AddContractWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            DataContextChanged += AddContractWindow_DataContextChanged;
        }

        private void AddContractWindow_DataContextChanged(object sender, EventArgs e)
        {
            // The ui reference is assigned before SetUiEvents is called; each later change to such
            // a view model repeats both steps.
            if (DataContext is UpdateContractViewModel) (DataContext as UpdateContractViewModel).ui = this;
            if (DataContext is UpdateContractViewModel) (DataContext as UpdateContractViewModel).SetUiEvents();
        }
    }
}
