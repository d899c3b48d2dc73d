using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.VisualTree;
using Dock.Model.Avalonia.Controls;

namespace ArmCross.Services.UIService.DockWrapper
{
    /// <summary>
    /// A docked tab holding one of the program's controls, shown by a DockItemWrapperView.
    /// It stays in the main window: the services look for tabs only in its layout
    /// </summary>
    public class DockItemWrapperViewModel : Document
    {
        public DockItemWrapperViewModel(UserControl control)
        {
            Control = control;
            CanFloat = false;
            View = new DockItemWrapperView { DataContext = this, Content = control };
            Content = new Func<IServiceProvider, object>(_ => new TemplateResult<Control>(Show(), new NameScope()));
        }

        public UserControl Control { get; }

        /// <summary>
        /// The view that holds Control
        /// </summary>
        internal DockItemWrapperView View { get; private set; }

        /// <summary>
        /// A UIDockContext as Context also sets CanClose
        /// </summary>
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ContextProperty)
                CanClose = (Context as UIDockContext)?.CanClose ?? true;
        }

        // the view for the dock that shows the tab; one still kept by a dock the tab has left gives Control to a new view
        private DockItemWrapperView Show()
        {
            if (View.GetVisualParent() != null)
            {
                View.Dispose();
                View = new DockItemWrapperView { DataContext = this, Content = Control };
            }
            return View;
        }
    }
}
