/*
 * User control for schedules whose code-behind only loads its markup when it is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views
{
    /// <summary>
    /// Код контрола для Расписаний
    /// </summary>
    public class SchedulesControl : UserControl
    {
        public SchedulesControl()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
