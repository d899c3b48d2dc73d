/*
 * Code-behind for a domains grid: when a DomainsControlViewModel arrives as DataContext, the
 * control registers itself with it and has it set up UI events, while CustomFocus queues selection
 * and focus of the grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;
using System;
using ArmCross.Interfaces;
using Avalonia.VisualTree;
using System.Collections;

namespace ArmCross.Views
{
    public partial class DomainsControl : UserControl, ICustomFocus,IWithGrid
    {
        /// <summary>
        /// Looked up by name on every read, so it reflects the loaded XAML rather than a cached
        /// reference.
        /// </summary>
        public DataGrid? GridInControl { get=> this.FindControl<DataGrid>("DomainsGrid"); }
        public DomainsControl()
        {
            InitializeComponent();

        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            DataContextChanged+=DomainsControl_DataContextChanged;
        }

        private void DomainsControl_DataContextChanged(object? sender, EventArgs e)
        {
            if (DataContext is not DomainsControlViewModel viewModel) return;
            viewModel.UserControl=this;
            viewModel.SetUiEvents();
        }

        public void CustomFocus()
        {
            App.ShellService.AddAction(()=>
            {
                DataGrid dataGrid = this.FindControl<DataGrid>("DomainsGrid");
                if (dataGrid.ItemsSource is null) return;

                IEnumerator enumerator = dataGrid.ItemsSource.GetEnumerator();

                // Only with at least one item does it select the first one, when nothing is
                // selected yet, and focus the grid; an empty source leaves focus alone.
                if (enumerator.MoveNext())
                {
                    object? value = enumerator.Current;
                    if (value is not null)
                    {
                        if (dataGrid.SelectedItem is null)
                            dataGrid.SelectedItem = value;
                    }


                    dataGrid.Focus();
                }

            });
        }
    }
}
