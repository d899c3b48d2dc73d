/*
 * A window whose constructor only loads its XAML layout; it has no code-behind logic of its own.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SiteCard
{
    public class ExportCardWindow : Window
    {
        public ExportCardWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
