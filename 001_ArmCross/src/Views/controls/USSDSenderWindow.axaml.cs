/*
 * Window loaded from XAML that disposes its DataContext when closing. A non-null DataContext must
 * implement IDisposable.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;

namespace ArmCross.Views
{
    public class USSDSenderWindow : Window
    {
        public USSDSenderWindow()
        {
            InitializeComponent();
            Closing += (sender, e) => { if (DataContext != null) (DataContext as IDisposable).Dispose(); };
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
