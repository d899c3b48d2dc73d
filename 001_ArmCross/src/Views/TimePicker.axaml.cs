/*
 * Time picker control that builds its own TimePickerViewModel, passing itself in, and reads the
 * entered time from it.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;
using Avalonia;

namespace ArmCross.Views {
  public class TimePicker : UserControl {
    public TimePicker() {
      InitializeComponent();
      TimePickerViewModel context = new TimePickerViewModel(this);
      DataContext = context;
    }
    private void InitializeComponent() {
      AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Reading clears the view model's Error flag; returns null if the data context is not a
    /// TimePickerViewModel.
    /// </summary>
    public string Result {
      get {
        var vm = DataContext as TimePickerViewModel;
        if (vm is not null) {
          vm.Error = false;
          return (DataContext as TimePickerViewModel)?.TimeText;
        }
        return null;
      }
    }
  }
}
