/*
 * Small window for opening a site card by identifier. Once opened, it puts focus in the search
 * box. In that box, Enter calls the SiteCardByIdOpenerViewModel's OpenSiteCard and Escape calls
 * its Close. The data context is disposed while the window is closing.
 */
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System;
using System.ComponentModel;

namespace ArmCross.Views
{
    public partial class SiteCardByIdOpenerWindow : Window
    {
        public SiteCardByIdOpenerWindow()
        {
            InitializeComponent();
            this.Opened += SiteCardByIdOpenerWindow_Opened;
            this.Closing += Window_Closing;
        }

        private void SiteCardByIdOpenerWindow_Opened(object? sender, EventArgs e)
        {
            // Focus is set on Opened so typing can start at once.
            this.FindControl<TextBox>("SearchTextBox").Focus();
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (DataContext != null) (DataContext as IDisposable).Dispose();
        }

        private void SearchTextBox_KeyDown(object sender, Avalonia.Input.KeyEventArgs e)
        {
            
            // Both keys are checked independently, but a single key press matches at most one of
            // them.
            if (e.Key == Key.Enter) (DataContext as SiteCardByIdOpenerViewModel).OpenSiteCard();
            if (e.Key == Key.Escape) (DataContext as SiteCardByIdOpenerViewModel).Close();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
