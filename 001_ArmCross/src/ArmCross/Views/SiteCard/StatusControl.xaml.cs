/*
 * A user control that loads its XAML in the constructor. CardWindow sets its data context to a
 * status view model.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SiteCard;

public class StatusControl : UserControl
{
    public StatusControl()
    {
        InitializeComponent();
    }
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
