/*
 * Loads the hide-events window's layout from XAML; the constructor does nothing else, so any
 * DataContext comes from whoever creates the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;
using ArmCross.Models;
using Avalonia.Input;
using System.Dynamic;
using ArmCross.Utils;
using Avalonia.Data;
using Avalonia.LogicalTree;
using DynamicData;


namespace ArmCross.Views
{
    public partial class HideEventsWindow : Window
    {
        public HideEventsWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

    }
}
