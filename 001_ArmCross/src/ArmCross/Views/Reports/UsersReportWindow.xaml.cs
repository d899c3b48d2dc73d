/*
 * Report window defined in XAML. A pointer press asks the UsersReportViewModel held in the
 * DataContext to hide all of its filters.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;


namespace ArmCross.Views.Reports
{
    public class UsersReportWindow : Window
    {
        public UsersReportWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If the DataContext is not a UsersReportViewModel, the cast yields null and the call
        /// throws.
        /// </summary>
        void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
             (DataContext as UsersReportViewModel).HideAllFilters();
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }


    }
}
