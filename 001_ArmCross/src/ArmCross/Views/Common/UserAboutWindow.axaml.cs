/*
 * Only the one-argument constructor loads the XAML, and it sets DataContext only when the argument
 * is not null.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.Common;

public class UserAboutWindow : Window
{
    public UserAboutWindow()
    {
    }
    public UserAboutWindow(object dataContext)
    {
        if (dataContext is not null) DataContext = dataContext;
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
