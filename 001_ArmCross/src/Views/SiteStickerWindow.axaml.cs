/*
 * Window that only loads its XAML layout, with no logic of its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views {
  public class SiteStickerWindow : Window {
    public SiteStickerWindow() {
      InitializeComponent();
    }

    private void InitializeComponent() {
      AvaloniaXamlLoader.Load(this);
    }
  }
}
