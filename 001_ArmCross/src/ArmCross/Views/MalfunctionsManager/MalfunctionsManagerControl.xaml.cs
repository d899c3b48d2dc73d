/*
 * Hosts a grid for the malfunctions manager. Each time the DataContext changes to a
 * MalfunctionsManagerViewModel, that view model is asked to hook up its UI events. A focus request
 * queues an action through the shell service that selects the first row if nothing is selected and
 * then focuses the grid.
 */
using ArmCross.Interfaces;
using ArmCross.ViewModels.MalfunctionsManager;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.MalfunctionsManager
{
	public class MalfunctionsManagerControl : UserControl, ICustomFocus, IWithGrid
	{
        /// <summary>
        /// Cached by GridInControl on first successful lookup.
        /// </summary>
        DataGrid grid = null;

        public MalfunctionsManagerControl()
		{
			InitializeComponent();
            this.DataContextChanged += MalfunctionsManagerControl_DataContextChanged;

        }

        /// <summary>
        /// Runs on every DataContext change, so SetUiEvents may be called more than once for one
        /// view model; any other DataContext type is ignored.
        /// </summary>
        private void MalfunctionsManagerControl_DataContextChanged(object sender, System.EventArgs e)
        {
            (DataContext as MalfunctionsManagerViewModel)?.SetUiEvents();
        }


        public DataGrid GridInControl {
            get
            {
                // If no grid named "dg" is found, the field stays null and the lookup is repeated
                // on the next access.
                if (grid == null)
                    grid = this.FindControl<DataGrid>("dg");
                
                return grid;
            }
        }

        public void CustomFocus()
        {
            // The work runs later through the shell service's action queue rather than inside this
            // call.
            App.ShellService.AddAction(
                () => {
                    if (GridInControl.ItemsSource == null)
                        return;
                    var e = GridInControl.ItemsSource.GetEnumerator();
                    // An empty items source returns without changing the selection or focus.
                    if (e.MoveNext())
                    {
                        var first = e.Current;
                        // A null first item leaves the selection untouched, but the grid still
                        // receives focus.
                        if (first != null)
                        {
                            if (GridInControl.SelectedItem == null)
                                GridInControl.SelectedItem = first;
                        }
                        GridInControl.Focus(NavigationMethod.Unspecified);

                    }

                });
        }

		private void InitializeComponent()
		{
			AvaloniaXamlLoader.Load(this);
		}
	}
}
