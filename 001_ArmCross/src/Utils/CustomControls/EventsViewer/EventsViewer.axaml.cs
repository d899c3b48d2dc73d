/*
 * Chooses which of two DataGrids shows the visible window of events, wires the overall text
 * filter's button, clear button and text box to their handlers, and builds a bordered image
 * element for the date-time filter. The grid choice follows SiteCardMode, and either grid is bound
 * to the same FeaturedEvents collection.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ReactiveUI;

namespace ArmCross.Utils.CustomControls.EventsViewer
{
	public delegate void TrackChangedHandler(object sender, double value);

	public partial class EventsViewer
	{		
        /// <summary>
        /// Таблица событий журнала или карточки объекта (SiteCardMode)
        /// </summary>
        private void selectDataGrid()
        {
            // Each grid is looked up only once and cached, so later mode switches just flip
            // visibility.
            if (eventsTableEvents == null) eventsTableEvents = this.FindControl<DataGrid>("eventsGrid");
            if (eventsTableSiteCard == null) eventsTableSiteCard = this.FindControl<DataGrid>("eventsGridSiteCard");
            eventsTableEvents.IsVisible = !SiteCardMode;
            eventsTableSiteCard.IsVisible = SiteCardMode;
            eventsTable = SiteCardMode ? eventsTableSiteCard : eventsTableEvents;
            // Both grids show FeaturedEvents, so a mode switch keeps the current window of events.
            eventsTable.ItemsSource = FeaturedEvents;
        }

        /// <summary>
        /// Инициализация общего фильтра
        /// </summary>
        private void InitOverallFilter()
        {
            this.Get<Button>("OverallFilterButton").Command = ReactiveCommand.Create(OverallFilterCommand);
            this.Get<Button>("OverallFilterClearButton").Command = ReactiveCommand.Create(OverallFilterClearCommand);
            // Every text change goes through OverallFilterString, which refilters at once only
            // when App_GlobalSerchChar is on.
            this.Get<TextBox>("OverallFilterTextBox").GetObservable(TextBox.TextProperty).Subscribe(v => SetOverallFilterString(v));
        }

        private static Control BuildDatetimeFilterTemplate()
        {
            return new Border
            {
                BorderThickness = new Thickness(2),
                Child = new StackPanel
                {
                    Background = Brushes.LightGray,
                    Children =
                    {
                        new Image
                        {
                            // The image is read from the application's embedded assets through an
                            // avares URI.
                            Source = new Bitmap(AssetLoader.Open(new Uri("avares://ArmCross/Assets/Images/icon_filter_datetime16.png"))),
                            Margin = new Thickness(6)
                        }
                    }
                }
            };
        }
	}
}
