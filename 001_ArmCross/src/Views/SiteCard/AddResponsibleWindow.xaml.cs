/*
 * Window whose layout AvaloniaXamlLoader loads from XAML. It exposes a Success flag and a
 * Responsible Result as plain settable properties, and no logic here assigns them.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace ArmCross.Views.SiteCard;

public class AddResponsibleWindow : Window
{
    public bool Success
    {
        get;
        set;
    }

    public Models.Responsible Result
    {
        get;
        set;
    }

    public AddResponsibleWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
