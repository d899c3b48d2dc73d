/*
 * Code-behind for the contracts grid view. When it receives a ContractsControlViewModel it gives
 * the view model a reference to itself and asks it to attach its UI events. Through ICustomFocus
 * it selects the first row if none is selected and focuses the grid. Through IWithGrid it exposes
 * the grid named "Contracts". The static template creates a state-icons cell at least 50 wide.
 */
using ArmCross.Interfaces;
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System;
using IconsStateControl = ArmCross.Utils.CustomControls.IconsStateControl.IconsStateControl;

namespace ArmCross.Views
{
    public class ContractsControl : UserControl, ICustomFocus, IWithGrid
    {
        // Шаблон ячейки с иконками состояния
        private static readonly FuncDataTemplate<object> IconsStateTemplate = new FuncDataTemplate<object>((item, scope) => new IconsStateControl
        {
            MinWidth = 50
        });

        /// <summary>
        /// Looked up by name on every access, so it depends on the XAML grid name "Contracts".
        /// </summary>
        public DataGrid GridInControl => this.FindControl<DataGrid>("Contracts");

        public ContractsControl()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            DataContextChanged += ContractsControl_DataContextChanged; ;
        }

        private void ContractsControl_DataContextChanged(object? sender, EventArgs e)
        {
            // UserControl must be set before SetUiEvents runs. This repeats on every DataContext
            // change to a matching view model.
            if (DataContext is not ContractsControlViewModel) return;
            (DataContext as ContractsControlViewModel).UserControl = this;
            (DataContext as ContractsControlViewModel).SetUiEvents();
        }

        void ICustomFocus.CustomFocus()
        {
            // Deferred through ShellService so the grid is read after any pending updates.
            App.ShellService.AddAction(() =>
            {
                var grid = this.FindControl<DataGrid>("Contracts");
                // No items source, or an empty one, leaves selection and focus unchanged.
                if (grid.ItemsSource == null) return;
                var enumer = grid.ItemsSource.GetEnumerator();
                if (enumer.MoveNext())
                {
                    var item = enumer.Current;
                    // An existing selection is kept; the first row is used only when nothing is
                    // selected.
                    if (item != null && grid.SelectedItem == null)
                        grid.SelectedItem = item;
                    grid.Focus();
                }
            });
        }
    }
}
