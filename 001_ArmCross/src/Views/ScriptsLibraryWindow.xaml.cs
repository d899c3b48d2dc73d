/*
 * Window for the script library that disposes its data context while closing. When a
 * ScriptsLibraryViewModel becomes its data context, the window hands it a reference to itself and
 * has it attach UI events. On each layout update, a TimeField's TimeSpan is kept in step with its
 * typed text.
 */
using ArmCross.Utils.CustomControls.ScriptParameters;
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.ComponentModel;

namespace ArmCross.Views
{
    /// <summary>
    /// Окно для библиотеки скриптов
    /// </summary>
    public class ScriptsLibraryWindow : Window
    {
        public ScriptsLibraryWindow()
        {
            InitializeComponent();
            this.Closing += Window_Closing;
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (DataContext != null) (DataContext as IDisposable).Dispose();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);

            DataContextChanged += ScriptsLibraryWindow_DataContextChanged;
        }

        private void ScriptsLibraryWindow_DataContextChanged(object sender, EventArgs e)
        {
            if (DataContext is not ScriptsLibraryViewModel) return;
            (DataContext as ScriptsLibraryViewModel).UserControl = this;
            (DataContext as ScriptsLibraryViewModel).SetUiEvents();
        }

        /// <summary>
        /// Обработка изменения по отображению значения поля частоты
        /// </summary>
        private void Layoutable_OnLayoutUpdated(object sender, EventArgs e)
        {
            // The text is read as hours:minutes. A string without a colon yields one part and
            // leaves the TimeSpan unchanged.
            string[] parts1 = (sender as TimeField).Text.Split(':');
            int xh_1 = 0;
            int xm_1 = 0;
            int xs_1 = 0;
            if (parts1.Length > 1)
            {
                int.TryParse(parts1[0], out xh_1);
                int.TryParse(parts1[1], out xm_1);
                // The value updates only once the minutes part has two or more characters: "01:3"
                // is skipped, while "01:30" becomes 01:30:00. Unparsable parts count as 0, seconds
                // are always 0, and "00:75" rolls over to 01:15:00.
                if (parts1[1].Length > 1)
                {
                    var rS_1 = new TimeSpan(xh_1, xm_1, xs_1);
                    if ((sender as TimeField).TimeSpan != rS_1) (sender as TimeField).TimeSpan = rS_1;
                }
            }
        }
    }
}
