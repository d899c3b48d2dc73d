/*
 * Loads the XAML layout for the add-contragent window; no further behavior is attached.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views
{
    public class AddContragentWindow : Window
    {
        public AddContragentWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
