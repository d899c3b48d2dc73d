/*
 * Window for creating an organization; its view model is disposed as soon as the window starts
 * closing.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views {
  public class OrganizationCreatorWindow : Window  {
    public OrganizationCreatorWindow() {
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
