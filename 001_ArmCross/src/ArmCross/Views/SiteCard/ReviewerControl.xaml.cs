/*
 * A user control whose constructor only loads its XAML layout, with no logic of its own.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace ArmCross.Views.SiteCard;
public class ReviewerControl : UserControl
{
    public ReviewerControl()
    {
        InitializeComponent();
    }
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
