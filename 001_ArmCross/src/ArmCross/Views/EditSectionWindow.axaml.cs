/*
 * Loads the section editor window from XAML and disposes its data context, if any, when the window
 * starts closing.
 */
using Avalonia;
using ArmCross.ViewModels;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using System;

namespace ArmCross.Views
{
    public partial class EditSectionWindow : Window
    {
        public EditSectionWindow()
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
