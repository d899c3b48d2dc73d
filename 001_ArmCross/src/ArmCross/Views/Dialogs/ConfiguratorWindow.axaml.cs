/*
 * Dialog window with its own title bar: once the markup loads, the grid named titleBar is found
 * and a pointer press on it starts a window drag. Combo box selection changes call ColorChanged on
 * the ConfiguratorViewModel data context, but only when that combo box already has a visual root.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.VisualTree;
using ArmCross.ViewModels;

namespace ArmCross.Views;

public partial class ConfiguratorWindow : Window
{
    private Grid titleBar;
    public ConfiguratorWindow()
    {
        InitializeComponent();
        // This lookup must come after InitializeComponent, because the named grid exists only once
        // the markup is loaded.
        titleBar = this.Get<Grid>("titleBar");

        InitEventsMM();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    // перетаскивание окна за заголовок
    private void InitEventsMM() => titleBar.PointerPressed += TitleBar_PointerPressed;

    private void DeInitEventsMM() => titleBar.PointerPressed -= TitleBar_PointerPressed;

    private void TitleBar_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }

    ~ConfiguratorWindow()
    {
        DeInitEventsMM();
    }

    private void SelectingItemsControl_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if ((sender as ComboBox).GetVisualRoot() != null)
            (DataContext as ConfiguratorViewModel).ColorChanged();
    }
}
