/*
 * A window whose whole content comes from its XAML, loaded in the constructor.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SuperAdmin
{
    public class ImportScriptWindow : Window
    {
        public ImportScriptWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
