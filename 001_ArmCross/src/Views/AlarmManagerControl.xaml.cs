using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;
using ArmCross.Interfaces;
using ArmCross.ViewModels;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace ArmCross.Views
{
    public class AlarmManagerControl : UserControl, ICustomFocus, IWithGrid
    {
        /// <summary>
        /// The lookup by the name "dg" is repeated on every access, so the XAML name must stay
        /// "dg".
        /// </summary>
        public DataGrid GridInControl { get { return this.FindControl<DataGrid>("dg"); } }

        public AlarmManagerControl()
        {
            InitializeComponent();
        }

        void ICustomFocus.CustomFocus()
        {
            // если в этом контроле впервые зарезолвился девайс, то аларм (возможно) не успел тоже загрузиться с сервера
            // очевидно, что датагрид снова сбрасывает selecteditem и всё делается заево

            // поэтому делать фокус в датагриде нужно со специальным асинхронным делаем степени приоритета отображения
            // он должен полюбому быть МЕНЬШЕ, чем степень отображения списка алармов, но одновременно > приоритету фокуса
            // дэйтгрида на вкладку, тогда это будет работать.
            App.ShellService.AddAction(() =>
            {
                var dg = this.FindControl<DataGrid>("dg");
                // With no items or an empty list, nothing is selected and the grid is not focused.
                if (dg.ItemsSource == null) return;
                var f = dg.ItemsSource.GetEnumerator();
                if (f.MoveNext())
                {
                    var first = f.Current;

                    // An existing selection is kept; the first row is selected only when nothing
                    // is selected.
                    if (first != null && dg.SelectedItem == null) dg.SelectedItem = first;
                    dg.Focus();
                }
            });
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            DataContextChanged += AlarmManagerControl_DataContextChanged;
        }

        /// <summary>
        /// SetUiEvents runs again on every DataContext change.
        /// </summary>
        private void AlarmManagerControl_DataContextChanged(object sender, EventArgs e)
        {
            (DataContext as AlarmManagerControlViewModel)?.SetUiEvents();
        }
    }
}
