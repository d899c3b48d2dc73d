/*
 * Window for creating a user; its view model is disposed as soon as the window starts closing.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views {
  public class UserCreatorView : Window  {
    public UserCreatorView() {
      InitializeComponent();
      Closing += (sender, e) => {
        if (DataContext != null) (DataContext as IDisposable).Dispose();
      };
    }
    private void InitializeComponent()    {
      AvaloniaXamlLoader.Load(this);
    }
  }
}
