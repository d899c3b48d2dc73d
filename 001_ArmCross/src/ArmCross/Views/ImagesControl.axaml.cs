/*
 * User control that only loads its layout from XAML; it sets no DataContext and wires no events
 * itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;
using Avalonia.Interactivity;
using ArmCross.Services;
using ArmCross.Interfaces;

namespace ArmCross.Views
{
    public partial class ImagesControl : UserControl
    {
        public ImagesControl()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);

        }
    }
}
