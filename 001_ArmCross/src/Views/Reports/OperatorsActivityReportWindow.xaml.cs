/*
 * Window for the operators activity report. Its code loads the markup and, while the window is
 * closing, disposes the data context if one is set.
 */
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;

namespace ArmCross.Views.Reports
{
    public class OperatorsActivityReportWindow : Window
    {
        public OperatorsActivityReportWindow()
        {
            InitializeComponent();
            this.Closing += Window_Closing;
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (DataContext != null) (DataContext as IDisposable).Dispose();
        }



        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
