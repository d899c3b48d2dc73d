/*
 * Loads the zone editor window from XAML; as the window closes, any assigned data context is
 * disposed with it.
 */
using Avalonia;
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;

namespace ArmCross.Views
{
    public partial class EditZoneWindow : Window
    {
        public EditZoneWindow()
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
