/*
 * Alarm monitor control code-behind that exposes its DataGrid named dg through IWithGrid.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ArmCross.Interfaces;
using ArmCross.ViewModels;
using Avalonia.Interactivity;

namespace ArmCross.Views
{
    public class AlarmMonitorControl : UserControl, IWithGrid
    {
        public AlarmMonitorControl()
        {
            InitializeComponent();
            var dg = this.FindControl<DataGrid>("dg");
        }
        /// <summary>
        /// Looked up by name on every access rather than cached.
        /// </summary>
        public DataGrid GridInControl { get{ return this.FindControl<DataGrid>("dg"); } }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
