using System;
using Avalonia.Controls;

namespace ArmCross.Services.UIService.DockWrapper
{
    /// <summary>
    /// Shows the control of a docked tab; DataContext is the tab's DockItemWrapperViewModel
    /// </summary>
    public class DockItemWrapperView : UserControl, IDisposable
    {
        /// <summary>
        /// Lets the control go (the tab is closed or moved to a new layout)
        /// </summary>
        public void Dispose()
        {
            Content = null;
            DataContext = null;
        }
    }
}
