/*
 * Loads the user editor window from XAML and disposes its data context, if any, while the window
 * is closing.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;

namespace ArmCross.Views
{
    public partial class DeviceUserEditorWindow : Window
    {
        public DeviceUserEditorWindow()
        {
            InitializeComponent();
            this.Closing +=  (sender,e)=>
            {
                if(DataContext!=null)(DataContext as IDisposable)!.Dispose();
            };
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
