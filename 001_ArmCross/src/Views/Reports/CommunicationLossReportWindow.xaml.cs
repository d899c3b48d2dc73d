/*
 * Hosts the communication loss report. It loads its markup and disposes its data context, if one
 * is set, while the window is closing. A pointer press in the window asks the
 * CommunicationLossReportViewModel to hide all of its filters.
 */
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System;
using System.ComponentModel;

namespace ArmCross.Views.Reports
{
    public class CommunicationLossReportWindow : Window
    {
        public CommunicationLossReportWindow()
        {
            InitializeComponent();
            Closing += Window_Closing;
        }

        private void CommunicationLossReportWindow_DataContextChanged(object? sender, EventArgs e)
        {
            // Forces a redraw so the window reflects the newly assigned data context.
            this.InvalidateVisual();
        }

        private void CommunicationLossReportWindow_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            (DataContext as CommunicationLossReportViewModel).HideAllFilters();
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
