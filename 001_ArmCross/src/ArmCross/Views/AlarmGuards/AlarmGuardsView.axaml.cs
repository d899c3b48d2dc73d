/*
 * Loads its XAML and exposes, through IWithGrid, the DataGrid named "dgrid", looking it up again
 * on each access.
 */
using System.Reactive;
using ArmCross.Services.RequestService;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ArmCross.Interfaces;

namespace ArmCross.Views.AlarmGuards
{
    public class AlarmGuardsView : UserControl, IWithGrid
    {
        public DataGrid GridInControl => this.FindControl<DataGrid>("dgrid");
        public AlarmGuardsView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
