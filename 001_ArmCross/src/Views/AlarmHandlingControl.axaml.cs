/*
 * Code-behind for the alarm handling control: after loading the XAML it shows or hides two event
 * grid columns according to configuration, and on pointer movement it resets the view model's
 * alert timer when that timer exists but is stopped.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;
using Avalonia.Input;

namespace ArmCross.Views
{
    public class NewAlarmHandlingControl : UserControl
    {
        public NewAlarmHandlingControl()
        {
            InitializeComponent();
            this.SetColumnsVisibility();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            this.PointerMoved += NewAlarmHandlingControl_PointerMoved;
        }

        public void SetColumnsVisibility()
        {
            var dataGrid = this.FindControl<DataGrid>("eventsGrid");
            // Columns are picked by position, so index 2 must stay the date column and index 4 the
            // domain column in the XAML; App.ConfigurationService must already be assigned.
            var dateColumn = dataGrid.Columns[2];
            if (dateColumn != null)
                dateColumn.IsVisible = App.ConfigurationService.Alarm_ShowEventDate;
            var domainColumn = dataGrid.Columns[4];
            if (domainColumn != null)
                domainColumn.IsVisible = App.ConfigurationService.Alarm_ShowEventDomain;
        }

        private void NewAlarmHandlingControl_PointerMoved(object sender, PointerEventArgs e)
        {
            // Assumes the DataContext is a NewAlarmHandlingControlViewModel.
            if (((DataContext as NewAlarmHandlingControlViewModel).processingTimer != null) && (!(DataContext as NewAlarmHandlingControlViewModel).processingTimer.Enabled))
            {
                (DataContext as NewAlarmHandlingControlViewModel).ResetAlertTimer();
            }
        }
    }
}
