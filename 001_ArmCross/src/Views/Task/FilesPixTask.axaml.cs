/*
 * Loads the task control's markup and binds it to a new view model that is constructed with this
 * control.
 */
using System.Timers;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ArmCross.ViewModels.Task;
using Avalonia.Platform;
using System.Linq.Expressions;
using SchemeManager;

namespace ArmCross.Views
{
    public partial class FilesPixTask : UserControl
    {
        public FilesPixTask()
        {
            InitializeComponent();
            // The view model receives this control instance, so it holds a reference back to the
            // view.
            DataContext = new ViewModels.Task.FilesPixTaskControlViewModel(this);
        }
    }
}
