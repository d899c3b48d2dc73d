using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;
using ArmCross.Utils.CustomControls.ImageViewer;
using Avalonia.Interactivity;
using ArmCross.Forms;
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
