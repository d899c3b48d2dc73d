/*
 * Window whose search box, on Enter, asks a DeviceSearchViewModel data context to search; other
 * keys and other data contexts are ignored.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using ArmCross.ViewModels;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views
{
    public partial class DeviceSearchWindow : Window
    {
        public DeviceSearchWindow()
        {
            InitializeComponent();
        }

        void Search_KeyDown(object? sender, KeyEventArgs e)
        {
            if(e.Key == Key.Enter)
            {
                // A missing or differently typed DataContext makes Enter do nothing.
                var dc = DataContext as DeviceSearchViewModel;
                if(dc is not null)
                {
                    dc.Search();
                }
            }
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
