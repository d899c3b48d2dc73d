/*
 * Hosts the sites state report. It loads its markup and disposes its data context, if one is set,
 * while the window is closing. A pointer press in the window asks the SitesStateReportViewModel to
 * hide all its open filters.
 */
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System;
using System.ComponentModel;

namespace ArmCross.Views.Reports
{
    public class SitesStateReportWindow : Window
    {
        public SitesStateReportWindow()
        {
            InitializeComponent();
            Closing += Window_Closing;
        }

        private Avalonia.Controls.Border siteTypesFilterBorder;

        private void SitesStateReportWindow_DataContextChanged(object? sender, EventArgs e)
        {
            // Forces a redraw so the window reflects the newly assigned data context.
            this.InvalidateVisual();
        }

        private void SitesStateReportWindow_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            (DataContext as SitesStateReportViewModel).HideAllFilters();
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
