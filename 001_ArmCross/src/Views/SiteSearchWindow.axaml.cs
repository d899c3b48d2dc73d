/*
 * Search window that forwards user actions to its SiteSearchViewModel: Enter in the search box
 * runs a search, and the card and tree buttons pass on the site selected in SitesGrid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using ArmCross.Models;
using ArmCross.ViewModels;

namespace ArmCross.Views {
  public class SiteSearchWindow : Window {
    public SiteSearchWindow() {
      InitializeComponent();
    }

    private void Search_KeyDown(object sender, KeyEventArgs e) {
      if (e.Key == Key.Enter) {
        var vm = DataContext as SiteSearchViewModel;
        if (vm is not null) {
          vm.Search();
        }
      }
    }

    /// <summary>
    /// The selected row is cast to SiteModel, so with no selection null is passed; without a view
    /// model nothing happens.
    /// </summary>
    private void SiteCard_Click(object sender, RoutedEventArgs e) {
      (DataContext as SiteSearchViewModel)?.SiteCard(this.FindControl<DataGrid>("SitesGrid").SelectedItem as SiteModel);
    }

    private void ToSiteTree_Click(object sender, RoutedEventArgs e) {
      (DataContext as SiteSearchViewModel)?.ToSiteTree(this.FindControl<DataGrid>("SitesGrid").SelectedItem as SiteModel);
    }

    private void InitializeComponent() {
      AvaloniaXamlLoader.Load(this);
    }
  }
}
