/*
 * Loads the window's XAML and lets the mouse wheel cycle through the tabs of the "InfoList" tab
 * control, wrapping at both ends.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SiteScheme
{
    public class SchemeManagerInstructionWindow : Window
    {
        private TabControl tabControl;

        public SchemeManagerInstructionWindow()
        {
            InitializeComponent();
            // Must run after InitializeComponent, since the tab control exists only once the XAML
            // is loaded.
            tabControl = this.Find<TabControl>("InfoList");
            PointerWheelChanged += SchemeManagerInstructionWindow_PointerWheelChanged;
        }

        private void SchemeManagerInstructionWindow_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            // A negative delta steps forward; with 4 tabs, index 3 wraps to 0.
            if (e.Delta.Y < 0)
            {
                if (tabControl.SelectedIndex == tabControl.ItemCount - 1)
                    tabControl.SelectedIndex = 0;
                else
                    tabControl.SelectedIndex++;
            }
            // A positive delta steps back, wrapping index 0 to the last tab; a zero delta changes
            // nothing.
            if (e.Delta.Y > 0)
            {
                if (tabControl.SelectedIndex == 0)
                    tabControl.SelectedIndex = tabControl.ItemCount - 1;
                else
                    tabControl.SelectedIndex--;
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
