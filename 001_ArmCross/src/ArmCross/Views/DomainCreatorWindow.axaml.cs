/*
 * Loads the domain creator window from XAML and, during closing, disposes the data context when
 * one has been assigned.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;
using ArmCross.Utils;

namespace ArmCross.Views
{
    public partial class DomainCreatorWindow : Window
    {
        public DomainCreatorWindow()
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
