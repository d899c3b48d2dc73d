/*
 * Wraps an EventsViewer named EventsV and exposes its events table as the control's grid. The XAML
 * is loaded when a non-null DataContext arrives, not in the constructor, so EventsV exists only
 * from then on. Each time the control joins the visual tree, the viewer is scrolled back to the
 * top.
 */
using Avalonia.Controls;
using ArmCross.ViewModels;
using ArmCross.Utils.CustomControls.EventsViewer;
using System;
using ArmCross.Interfaces;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

namespace ArmCross.Views
{
    public partial class EventsControl : UserControl,IWithGrid
    {

        public EventsControl()
        {

            DataContextChanged+=EventsControl_DataContextChanged;
            DetachedFromVisualTree+=OnDetachedFromVisualTree;
            AttachedToVisualTree+=OnAttachedToVisualTree;
        }

        private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Resets the computed scroll position and scrollValue to 0, then steps the vertical
            // track bar up until its Value reads 0.
            EventsViewer eventsV = this.Get<EventsViewer>("EventsV")!;
            eventsV.CalculateScrollShowEvents(0);
            eventsV.scrollValue = 0;

            while(eventsV.VerticalTrackBar.Value!=0)
            {
                eventsV.VerticalTrackBar.TopStep();
            }
        }

        private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
        }

        public DataGrid? GridInControl { get
            {
                EventsViewer eventsV = this.Get<EventsViewer>("EventsV")!;
                if(eventsV.eventsTable is not null) 
                {
                    return eventsV.eventsTable;
                }
                else return null;
            }
        }

        private void EventsControl_DataContextChanged(object? sender, EventArgs e)
        {
            // Every non-null assignment loads the XAML again before calling SetUiEvents on an
            // EventsControlViewModel.
            if(DataContext!=null)
            {
                InitializeComponent();    
                (DataContext as EventsControlViewModel)?.SetUiEvents();
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

    }
}
