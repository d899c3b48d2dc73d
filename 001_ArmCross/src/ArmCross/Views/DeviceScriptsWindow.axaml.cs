/*
 * Hosts a scripts grid whose view model is disposed when the window closes, and lets a caller show
 * or hide the grid's fourth column.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Markup.Xaml;
using System;
using ArmCross.ViewModels;
using ArmCross.Models.Scripts;

namespace ArmCross.Views
{
    public partial class DeviceScriptsWindow : Window
    {
        DataGrid? grid;
        public DeviceScriptsWindow()
        {
            InitializeComponent();
            this.Closing +=  (sender,e)=>
            {
                if(DataContext!=null)(DataContext as IDisposable)!.Dispose();
            };
            DataContextChanged+=DeviceScriptsWindow_DataContextChanged;
        }

        private void DeviceScriptsWindow_DataContextChanged(object? sender, EventArgs e)
        {
            grid = this.FindControl<DataGrid>("ScriptsGrid");
        }

        /// <summary>
        /// Valid only after a DataContext has been set at least once, since grid is looked up only
        /// then; the grid must have a fourth column at index 3.
        /// </summary>
        public void SetUidVisibility(bool isVisible)
        {
            var uidColumn = grid!.Columns[3];

            if(uidColumn!=null)uidColumn.IsVisible = isVisible;

        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
