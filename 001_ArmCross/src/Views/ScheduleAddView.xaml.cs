/*
 * Window that loads its markup and carries a Result property holding a schedule entry for other
 * code to set and read.
 */
using ArmCross.Models.ScheduleEntryModel;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views
{
    public class ScheduleAddView : Window
    {
        public ScheduleAddView()
        {
            InitializeComponent();

        }

        public ScheduleEntryModel.ScheduleEntry Result { get; set; }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
