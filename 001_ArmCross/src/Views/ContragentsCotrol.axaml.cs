/*
 * Code-behind for the contragents grid view. It hands itself to a ContragentsControlViewModel and
 * calls its SetUiEvents. Through ICustomFocus it selects the first row when none is selected and
 * focuses the grid. Through IWithGrid it exposes the grid named "contragents".
 */
using ArmCross.Interfaces;
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System;

namespace ArmCross.Views
{
    public class ContragentsCotrol : UserControl, ICustomFocus, IWithGrid
    {
        public DataGrid GridInControl => this.FindControl<DataGrid>("contragents");

        public ContragentsCotrol()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            DataContextChanged += ContragentsControl_DataContextChanged; ;
        }

        private void ContragentsControl_DataContextChanged(object? sender, EventArgs e)
        {
            // Other DataContext types are ignored; for a matching one, UserControl is set before
            // SetUiEvents is called.
            if (DataContext is not ContragentsControlViewModel) return;
            (DataContext as ContragentsControlViewModel).UserControl = this;
            (DataContext as ContragentsControlViewModel).SetUiEvents();
        }

        void ICustomFocus.CustomFocus()
        {
            // Does nothing when the grid has no items source or no rows; an existing selection is
            // kept.
            App.ShellService.AddAction(() =>
            {
                var grid = this.FindControl<DataGrid>("contragents");
                if (grid.ItemsSource == null) return;
                var enumer = grid.ItemsSource.GetEnumerator();
                if (enumer.MoveNext())
                {
                    var item = enumer.Current;
                    if (item != null && grid.SelectedItem == null)
                        grid.SelectedItem = item;
                    grid.Focus();
                }
            });
        }
    }
}
