/*
 * Window for creating a site. It caches the responsibles grid and forwards location changes and
 * responsible deletion to the SiteCreatorViewModel. When that view model becomes the data context,
 * the window hands it a reference to itself and has it attach UI events.
 */
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.ComponentModel;

namespace ArmCross.Views
{
    public class SiteCreatorWindow : Window
    {
        private DataGrid responsiblesGrid;

        public SiteCreatorWindow()
        {
            InitializeComponent();
            responsiblesGrid = this.Find<DataGrid>("ResponsiblesGrid");
            this.Closing += Window_Closing;
            DataContextChanged += SiteCreatorWindow_DataContextChanged;
        }

        private void Location_ValueChanged(object sender,
            NumericUpDownValueChangedEventArgs e)
        {
            (DataContext as SiteCreatorViewModel).LocationChanged();
        }

        private void SiteCreatorWindow_DataContextChanged(object sender, EventArgs e)
        {
            if (DataContext is not SiteCreatorViewModel) return;
            (DataContext as SiteCreatorViewModel).UserControl = this;
            (DataContext as SiteCreatorViewModel).SetUiEvents();
        }

        /// <summary>
        /// Passes the selected row as a Responsible, or null when nothing is selected or the row is
        /// of another type.
        /// </summary>
        private void DelResponsible_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as SiteCreatorViewModel).DelResponsible(responsiblesGrid.SelectedItem as Models.Responsible);
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Commits any cell edit still in progress so it reaches the bound data before the
            // window closes.
            responsiblesGrid.CommitEdit();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
