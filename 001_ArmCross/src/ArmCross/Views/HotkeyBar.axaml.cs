/*
 * Gives itself a new HotkeyBarViewModel as DataContext, and only afterwards calls InvokeKeyChanged
 * on the shared App.HotkeyService.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;
using ArmCross.Views;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;

namespace ArmCross.Views
{

    public partial class HotkeyBar : UserControl
    {
        public HotkeyBar()
        {
            InitializeComponent();
            DataContext = new HotkeyBarViewModel();
            App.HotkeyService.InvokeKeyChanged();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
