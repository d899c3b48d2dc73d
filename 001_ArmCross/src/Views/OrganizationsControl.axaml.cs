/*
 * Hosts the organizations data grid and gives the OrganizationsControlViewModel a reference to
 * this control whenever it becomes the data context, then lets it wire its UI events. On a custom
 * focus request it selects the first row and focuses the grid.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

using ArmCross.Interfaces;
using ArmCross.ViewModels;
using Size = Avalonia.Size;

namespace ArmCross.Views {

  public class OrganizationsControl : UserControl, ICustomFocus, IWithGrid {
    /// <summary>
    /// Looked up by name on each access, so callers get the grid loaded from XAML.
    /// </summary>
    public DataGrid GridInControl => this.FindControl<DataGrid>("OrganizationsGrid");
    public OrganizationsControl() {
      this.InitializeComponent();
    }

    void ICustomFocus.CustomFocus() {
      // Queued through the shell service; an unset or empty source leaves selection and focus
      // untouched, and an existing selection is kept.
      App.ShellService.AddAction(() => {
        var grid = this.FindControl<DataGrid>("OrganizationsGrid");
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

      DataContextChanged += OrganizationsControl_DataContextChanged;
    }

    private void OrganizationsControl_DataContextChanged(object sender, EventArgs e) {
      if (DataContext is not OrganizationsControlViewModel) return;
      (DataContext as OrganizationsControlViewModel).UserControl = this;
      (DataContext as OrganizationsControlViewModel).SetUiEvents();
    }
  }
}
