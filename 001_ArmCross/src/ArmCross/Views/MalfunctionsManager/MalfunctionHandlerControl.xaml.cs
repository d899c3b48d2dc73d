/*
 * Code-behind for a user control whose content and bindings all come from its XAML, loaded once
 * when the control is created.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.MalfunctionsManager
{
   public class MalfunctionHandlerControl:UserControl
    {
        public MalfunctionHandlerControl()
        {
            InitializeComponent();
        }


        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
