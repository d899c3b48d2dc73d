/*
 * Window whose code-behind does nothing beyond loading its markup in the constructor.
 */
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views
{
    public class ScheduleManager : Window
    {
        public ScheduleManager()
        {
            InitializeComponent();
        }


        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
