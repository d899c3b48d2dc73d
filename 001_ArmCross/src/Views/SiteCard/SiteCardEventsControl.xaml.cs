/*
 * A user control that only loads its XAML. CardWindow finds it by name and its tap handlers show
 * or hide it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SiteCard
{
    public class SiteCardEventsControl : UserControl
    {
        public SiteCardEventsControl()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
