/*
 * Report window whose layout comes from XAML. A pointer press on it tells the
 * SitesCommunicationReportViewModel in the DataContext to close all of its filters.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;


namespace ArmCross.Views.Reports
{
    public class SitesCommunicationReportWindow : Window
    {
        public SitesCommunicationReportWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If the DataContext is not a SitesCommunicationReportViewModel, the cast yields null and
        /// the call throws NullReferenceException.
        /// </summary>
        void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
             (DataContext as SitesCommunicationReportViewModel).HideAllFilters();
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }


    }
}
