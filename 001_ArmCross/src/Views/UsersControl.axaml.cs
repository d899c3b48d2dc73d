/*
 * Hosts the users data grid, showing its fifth column only to super admins. Gives the
 * UsersControlViewModel a reference to this control whenever it becomes the data context, then
 * lets it wire its UI events. On a custom focus request it selects the first row and focuses the
 * grid.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

using ArmCross.Interfaces;
using ArmCross.ViewModels;

namespace ArmCross.Views {

  public class UsersControl : UserControl, ICustomFocus, IWithGrid {
    public DataGrid GridInControl => this.FindControl<DataGrid>("UsersGrid");
    public UsersControl() {
      this.InitializeComponent();
      // Runs after InitializeComponent because the grid and its columns come from the loaded XAML.
      SetColumnVisible();
    }

    private void SetColumnVisible() {
      // Index 4 is the fifth column, shown only when the current roles include SuperAdmin.
      var visibleColumn = GridInControl.Columns[4];
      if (visibleColumn is not null)
        visibleColumn.IsVisible = App.DataService.Roles.Roles.HasFlag(ArmCross.Models.RolesEnum.SuperAdmin);
    }

    void ICustomFocus.CustomFocus() {
      // Queued through the shell service; an unset or empty source leaves selection and focus
      // untouched, and an existing selection is kept.
      App.ShellService.AddAction(() => {
        var grid = this.FindControl<DataGrid>("UsersGrid");
        if (grid.ItemsSource == null)
          return;
        var iterator = grid.ItemsSource.GetEnumerator();
        if (iterator.MoveNext()) {
          var first = iterator.Current;
          if (first != null && grid.SelectedItem == null) grid.SelectedItem = first;
          grid.Focus();
        }
      });
    }

    private void InitializeComponent() {
      AvaloniaXamlLoader.Load(this);

      DataContextChanged += UsersControl_DataContextChanged;
    }

    private void UsersControl_DataContextChanged(object sender, EventArgs e) {
      if (DataContext is not UsersControlViewModel) return;
      (DataContext as UsersControlViewModel).UserControl = this;
      (DataContext as UsersControlViewModel).SetUiEvents();
    }
  }
}
