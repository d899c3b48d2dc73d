/*
 * Window that forwards button clicks to its SwitchViewModel: changing the mode, sending a switch
 * value and toggling manual mode.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;

namespace ArmCross.Views {
  public class SwitchWindow : Window {
    public SwitchWindow() {
      this.InitializeComponent();
    }

    private void InitializeComponent() {
      AvaloniaXamlLoader.Load(this);
    }

    private void Button_OnClick(object sender, RoutedEventArgs e) {
      (DataContext as SwitchViewModel)?.ModeChanged();
    }

    /// <summary>
    /// Each switch button's data context is a SwitchItemModel whose SwitchValue is sent.
    /// </summary>
    private void Switch_Click(object sender, RoutedEventArgs e) {
      (DataContext as SwitchViewModel)?.SendSwitch(((sender as Button).DataContext as Models.SwitchItemModel).SwitchValue);
    }

    private void ButtonManual_OnClick(object sender, RoutedEventArgs e) {
      (DataContext as SwitchViewModel)?.ManualToggle();
    }
  }
}
