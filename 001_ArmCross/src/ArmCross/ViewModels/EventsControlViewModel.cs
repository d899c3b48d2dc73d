/*
 * Shows App.DataService.Events and, as an IHotkeyRoot, offers the hotkeys of the events viewer
 * inside the view. The viewer is looked up again whenever UserControl changes.
 */
using ArmCross.Interfaces;
using ArmCross.Models;
using ArmCross.Services.HotkeyService;
using ArmCross.Utils.CustomControls.EventsViewer;
using ArmCross.Views;
using Avalonia.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Журнал событий: события приложения в EventsViewer
    /// </summary>
    public class EventsControlViewModel : ViewModelBase, IHotkeyRoot
    {
        private EventsViewer eventsViewer;

        public ObservableCollection<EventModel> Events => App.DataService.Events;

        public EventsControlViewModel()
        {
            UserControlChanged += (s, e) => SetUiEvents();
        }

        public void SetUiEvents()
        {
            // If the view is not an EventsControl, or has no "EventsV", eventsViewer stays null,
            // and GetHotkeys then returns an empty list.
            eventsViewer = (UserControl as EventsControl)?.FindControl<EventsViewer>("EventsV");
        }

        public List<HotkeyEntry> GetHotkeys() => eventsViewer?.GetHotkeys() ?? new List<HotkeyEntry>();
    }
}
