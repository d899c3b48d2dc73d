/*
 * Shows a collection of SiteModel items as Badges inside a named ItemsControl and tracks which one
 * was clicked. Setting Items replaces the ItemsControl's ItemsSource. Each container prepared
 * after the template is applied gets its Badge sized to ItemsSize and linked back to this
 * presenter. Changing ItemsSize resizes the Badges that already exist. A left or right press over
 * a Badge sets CurrentItem to that Badge's DataContext.
 */
using ArmCross.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.VisualTree;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace ArmCross.Utils.CustomControls.BadgesPresenter
{
    public class BadgesPresenter : UserControl
    {
        public static readonly DirectProperty<BadgesPresenter, ObservableCollection<SiteModel>?> ItemsProperty =
AvaloniaProperty.RegisterDirect<BadgesPresenter, ObservableCollection<SiteModel>?>(
    nameof(Items),
    o => o.Items,
    (o, v) => o.Items = v);
        private ObservableCollection<SiteModel>? items;
        public ObservableCollection<SiteModel>? Items
        {
            get { return items; }
            set { SetAndRaise(ItemsProperty, ref items, value); }
        }


        public static readonly DirectProperty<BadgesPresenter, object?> CurrentItemProperty =
AvaloniaProperty.RegisterDirect<BadgesPresenter, object?>(
    nameof(CurrentItem),
    o => o.CurrentItem,
    (o, v) => o.CurrentItem = v);
        private object? currentItem;
        public object? CurrentItem
        {
            get { return currentItem; }
            set { SetAndRaise(CurrentItemProperty, ref currentItem, value); }
    }

        public static readonly DirectProperty<BadgesPresenter, float> ItemsSizeProperty =
        AvaloniaProperty.RegisterDirect<BadgesPresenter, float>(
            nameof(ItemsSize),
            o => o.ItemsSize,
            (o, v) => o.ItemsSize = v);
        /// <summary>
        /// The default of 130 is above the Badge's 60 threshold, so Badges start in the detailed
        /// text layout.
        /// </summary>
        private float itemsSize = 130f;
        public float ItemsSize
        {
            get { return itemsSize; }
            set { SetAndRaise(ItemsSizeProperty, ref itemsSize, value); }
        }

        public BadgesPresenter()
        {
            // These route changes of the Items and ItemsSize properties to the instance handlers
            // below.
            ItemsProperty.Changed.AddClassHandler<BadgesPresenter>((x, e) => x.OnItemsChanged(e));
            ItemsSizeProperty.Changed.AddClassHandler<BadgesPresenter>((x, e) => x.OnItemsSizeChanged(e));

            InitializeComponent();
        }

        public event EventHandler<BadgesPointerPressedEventArgs>? BadgePointerPressed;


        /// <summary>
        /// Called by Badge. Subscribers get the original pointer args and can set Handled to stop
        /// the Badge from moving focus.
        /// </summary>
        internal virtual void OnBadgePointerPressed(BadgesPointerPressedEventArgs e)
        {
            BadgePointerPressed?.Invoke(this, e);
        }

        /// <summary>
        /// Subscribes to container preparation only once the applied template has produced an
        /// ItemsPresenter.
        /// </summary>
        private void BadgesControl_TemplateApplied(object? sender, Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
        {
            var itemsPresenter = this.badgesControl.GetSelfAndVisualDescendants().OfType<ItemsPresenter>().FirstOrDefault();
            if(itemsPresenter !=null)
            {
                this.badgesControl.ContainerPrepared += BagesContainerGenerator_Materialized;
            }
        }

        private void BagesContainerGenerator_Materialized(object? sender, ContainerPreparedEventArgs e)
        {
            var container  = e.Container;
            (container as ContentPresenter)?.UpdateChild();
            var badge = container.GetSelfAndVisualDescendants().OfType<Badge>().FirstOrDefault();
            if (badge!=null)
            {
                badge.BadgeSize = this.ItemsSize;
                badge.OwningPresenter = this;
            }
        }

        /// <summary>
        /// Only Badges already in the visual tree are updated. Containers prepared later pick up
        /// ItemsSize in the preparation handler.
        /// </summary>
        private void OnItemsSizeChanged(object? e)
        {
            var itemsPresenter = this.badgesControl.GetSelfAndVisualDescendants().OfType<ItemsPresenter>().FirstOrDefault();
            if (itemsPresenter != null)
            {
                foreach (var badge in itemsPresenter.GetSelfAndVisualDescendants().OfType<Badge>())
                {
                    if(badge!=null)
                    badge.BadgeSize = this.ItemsSize;
                }
            }
        }

        /// <summary>
        /// Sets an explicit size without changing ItemsSize, so newly prepared containers, or a
        /// later change to ItemsSize, go back to ItemsSize.
        /// </summary>
        public void FillSize(double size)
        {
            var itemsPresenter = this.badgesControl.GetSelfAndVisualDescendants().OfType<ItemsPresenter>().FirstOrDefault();
            if (itemsPresenter != null)
            {
                foreach (var badge in itemsPresenter.GetSelfAndVisualDescendants().OfType<Badge>())
                {
                    if (badge != null)
                        badge.BadgeSize = size;
                }
            }
        }

        private void OnItemsChanged(AvaloniaPropertyChangedEventArgs e)
        {
            // A null value, or any value that is not an IEnumerable, clears the ItemsSource.
            this.badgesControl.ItemsSource =e.NewValue as IEnumerable;
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);

            if (e.Source is Visual visual)
            {
                var point = e.GetCurrentPoint(this);
                if (point.Properties.IsLeftButtonPressed || point.Properties.IsRightButtonPressed)
                {
                    // The press is marked handled only when it landed inside a Badge. Presses on
                    // empty space stay unhandled.
                    e.Handled = UpdateSelectionFromEventSource(e.Source as Interactive);
                }
            }
        }

        protected bool UpdateSelectionFromEventSource(Interactive? eventSource)
        {
            Badge? badge = GetBadgeFromEventSource(eventSource);

            if (badge != null)
            {
                // CurrentItem holds whatever the Badge is bound to. It is typed as object, not
                // SiteModel.
                CurrentItem = badge.DataContext;
                return true;
            }
            return false;
        }

        private void ContextMenu_ContextMenuOpening(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancels an opening request while the menu is already open, so it is not opened a
            // second time.
            if (this.ContextMenu.IsOpen)
                e.Cancel = true;
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            // The handler is attached on every DataContext change, as long as a ContextMenu
            // exists.
            if (this.ContextMenu != null)
                this.ContextMenu.Opening += ContextMenu_ContextMenuOpening;
        }

        protected Badge? GetBadgeFromEventSource(Interactive? eventSource)
        {
            // Walks up from the event source through its visual ancestors to the nearest enclosing
            // Badge. The source is cast to Visual, so it must be one.
            var badge = ((Visual)eventSource).GetSelfAndVisualAncestors()
                .OfType<Badge>()
                .FirstOrDefault();

            if (badge != null)
            {
                return badge;
            }

            return null;
        }
        public ItemsControl badgesControl;

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            badgesControl = this.FindControl<ItemsControl>(nameof(badgesControl));
            badgesControl.TemplateApplied += BadgesControl_TemplateApplied;
        }
    }

    /// <summary>
    /// Carries the pressed Badge together with the original pointer args. Because the args object
    /// is shared, a subscriber that sets Handled also stops the Badge from moving focus.
    /// </summary>
    public class BadgesPointerPressedEventArgs : EventArgs
    {
        public Badge Badge { get; }
        public PointerPressedEventArgs PointerPressedEventArgs { get; }
        public BadgesPointerPressedEventArgs(Badge badge, PointerPressedEventArgs e)
        {
            Badge = badge;
            PointerPressedEventArgs = e;
        }
    }
}
