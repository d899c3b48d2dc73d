/*
 * A user control that only loads its XAML. CardWindow sets its data context to a view model built
 * from the site.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SiteCard
{
    public class SiteInfoControl : UserControl
    {
        public SiteInfoControl()
        {
            InitializeComponent();
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
