/*
 * Dialog window that loads its XAML markup when constructed and exposes a settable Result flag,
 * which starts false.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace ArmCross.Views;

public class BitSelectorWindow : Window
{
    public bool Result { get; set; } = false;
    public BitSelectorWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
