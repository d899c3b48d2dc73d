/*
 * Code-behind for a report window; everything shown is defined in XAML, which is loaded when the
 * window is constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;


namespace ArmCross.Views.Reports
{
    public class ChannelStatusReportWindow : Window
    {
        public ChannelStatusReportWindow()
        {
            InitializeComponent();

        }



        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }


    }
}
