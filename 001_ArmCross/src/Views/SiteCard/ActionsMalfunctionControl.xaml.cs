/*
 * Code-behind for the malfunction actions control on the site card, loading its layout from XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SiteCard;

public class ActionsMalfunctionControl : UserControl
{
    public ActionsMalfunctionControl()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
