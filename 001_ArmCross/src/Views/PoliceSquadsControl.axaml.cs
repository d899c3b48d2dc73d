/*
 * Loads the markup of a data-grid control, exposes the grid named PoliceSquadsGrid through
 * IWithGrid, and links a PoliceSquadsControlViewModel back to the control whenever one becomes its
 * data context.
 */
using ArmCross.Interfaces;
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;

namespace ArmCross.Views
{
    /// <summary>
    /// Контрол для Отряды ГОМР
    /// </summary>
    public class PoliceSquadsControl : UserControl, IWithGrid
    {

        /// <summary>
        /// Looked up by name on each read rather than stored in a field.
        /// </summary>
        public Avalonia.Controls.DataGrid GridInControl { get => this.FindControl<DataGrid>("PoliceSquadsGrid"); }

        public PoliceSquadsControl()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);

            this.DataContextChanged += UsersControl_DataContextChanged;
        }

        private void UsersControl_DataContextChanged(object sender, EventArgs e)
        {
            if (DataContext is not PoliceSquadsControlViewModel) return;
            (DataContext as PoliceSquadsControlViewModel).ui = this;
            (DataContext as PoliceSquadsControlViewModel).SetUiEvents();
        }
    }
}
