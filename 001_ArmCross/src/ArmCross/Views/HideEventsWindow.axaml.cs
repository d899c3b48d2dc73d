using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;
using ArmCross.Models;
using ArmCross.Models.Events;
using Avalonia.Input;
using ArmCross.Forms;
using ArmCross.Models.Domains;
using System.Dynamic;
using ArmCross.Utils;
using Avalonia.Data;
using ArmCross.Jobs;
using ArmCross.Utils.Scheme;
using Avalonia.LogicalTree;
using ArmCross.Models.Events.Filters;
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
