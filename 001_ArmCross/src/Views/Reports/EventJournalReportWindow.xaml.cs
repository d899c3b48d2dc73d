/*
 * Hosts the event journal report. It loads its markup and disposes its data context, if one is
 * set, while the window is closing. A pointer press in the window asks the
 * EventJournalReportViewModel to collapse its filters and selectors.
 */
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System;
using System.ComponentModel;

namespace ArmCross.Views.Reports
{
    public class EventJournalReportWindow : Window
    {
        public EventJournalReportWindow()
        {
            InitializeComponent();
            Closing += Window_Closing;
        }

        private void EventJournalReportWindow_DataContextChanged(object? sender, EventArgs e)
        {
            this.InvalidateVisual();
        }

        /// <summary>
        /// Any pointer press closes both the open filters and the open selectors, in that order.
        /// </summary>
        private void EventJournalReportWindow_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            (DataContext as EventJournalReportViewModel).HideAllFilters();
            (DataContext as EventJournalReportViewModel).HideAllSelectors();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (DataContext != null) (DataContext as IDisposable).Dispose();
        }
    }
}
