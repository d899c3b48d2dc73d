/*
 * Window that only loads its XAML layout; no DataContext or event wiring happens in this class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;

namespace ArmCross.Views
{
    public partial class MasterClientsWindow : Window
    {
        public MasterClientsWindow()
        {
            InitializeComponent();
 
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
