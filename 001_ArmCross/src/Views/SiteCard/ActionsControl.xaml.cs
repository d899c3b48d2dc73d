/*
 * Code-behind for the site card actions control, loading its layout from XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SiteCard;

public class ActionsControl : UserControl
{
    public ActionsControl()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
