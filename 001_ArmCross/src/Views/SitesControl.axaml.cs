/*
 * Sites tree view whose header clicks cycle the view model's sort flags and reload the sites. On a
 * custom focus request it selects and focuses the first tree item. When a SitesControlViewModel
 * becomes the data context, it receives a reference to this control before wiring its UI events.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Generators;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ArmCross.Interfaces;
using ArmCross.ViewModels;

namespace ArmCross.Views {
  public class SitesControl : UserControl, ICustomFocus {
    public SitesControl() {
      this.InitializeComponent();
    }

    /// <summary>
    /// Clicking the name header drops any id ordering and cycles name ordering from none to
    /// ascending, ascending to descending, and descending back to none; UpdateSites then applies
    /// the new flags.
    /// </summary>
    private void NameTextBlock_PointerPressed(object sender, PointerPressedEventArgs e) {
      (DataContext as SitesControlViewModel).IsOrderedById = false;
      (DataContext as SitesControlViewModel).IsOrderedByIdDesc = false;
      if (!(DataContext as SitesControlViewModel).IsOrderedByName) {
        if ((DataContext as SitesControlViewModel).IsOrderedByNameDesc)
          (DataContext as SitesControlViewModel).IsOrderedByNameDesc = false;
        else
          (DataContext as SitesControlViewModel).IsOrderedByName = true;
      }
      else {
        (DataContext as SitesControlViewModel).IsOrderedByName = false;
        (DataContext as SitesControlViewModel).IsOrderedByNameDesc = true;
      }
      (DataContext as SitesControlViewModel).UpdateSites();
    }

    /// <summary>
    /// Same cycle for ids: unsorted, then ascending, then descending, then unsorted again, with
    /// name ordering cleared first.
    /// </summary>
    private void IdTextBlock_PointerPressed(object sender, PointerPressedEventArgs e) {
      (DataContext as SitesControlViewModel).IsOrderedByName = false;
      (DataContext as SitesControlViewModel).IsOrderedByNameDesc = false;
      if (!(DataContext as SitesControlViewModel).IsOrderedById) {
        if ((DataContext as SitesControlViewModel).IsOrderedByIdDesc)
          (DataContext as SitesControlViewModel).IsOrderedByIdDesc = false;
        else
          (DataContext as SitesControlViewModel).IsOrderedById = true;
      }
      else {
        (DataContext as SitesControlViewModel).IsOrderedById = false;
        (DataContext as SitesControlViewModel).IsOrderedByIdDesc = true;
      }
      (DataContext as SitesControlViewModel).UpdateSites();
    }

    void ICustomFocus.CustomFocus() {
      // Deferred through the shell service; the first item is selected only when nothing else is,
      // and focus goes to the container at index 0, which is skipped when ContainerFromIndex
      // returns null.
      App.ShellService.AddAction(() => {
        var tree = this.FindControl<TreeView>("Tree");
        if (tree.Items == null)
          return;
        var iterator = tree.Items.GetEnumerator();
        if (iterator.MoveNext()){
          var first = iterator.Current;
          if (first != null && tree.SelectedItem == null) tree.SelectedItem = first;
          ItemsControl gen = tree;
          Control container = gen.ContainerFromIndex(0);
          container?.Focus();
        }
      });
    }

    private void InitializeComponent() {
      AvaloniaXamlLoader.Load(this);

      DataContextChanged += SitesControl_DataContextChanged;
    }

    private void SitesControl_DataContextChanged(object sender, EventArgs e) {
      if (DataContext is not SitesControlViewModel) return;
      (DataContext as SitesControlViewModel).ui = this;
      (DataContext as SitesControlViewModel).SetUiEvents();
    }
  }
}
