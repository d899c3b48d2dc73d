using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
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

    private void InitializeComponent() {
      AvaloniaXamlLoader.Load(this);
    }
  }
}
