/*
 * Draws the manager's current page and passes mouse input from an InputService to the Manager.
 * Zoom, offset and cell size live in the parent ScalableBorder and are kept in step with the
 * page's PageState both ways: ChildInvalidated copies the border's values into the Painter and the
 * state, and UpdateZoomByState pushes saved state back into the border when the page changes or
 * the control is attached. The manager asks for redraws through an Invalidate delegate, which
 * posts to the UI thread.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using SchemeManager;
using SchemeManager.Controls;
using SchemeManager.Models;
using SchemeManager.Services;

namespace ArmCross.Views.SiteScheme
{
    /// <summary>
    /// Поле схемы: рисует текущую страницу менеджера и передаёт ему мышь; масштаб и сдвиг задаёт ScalableBorder вокруг
    /// </summary>
    public class PageControl : Control
    {
        public static readonly StyledProperty<Manager> ManagerProperty = AvaloniaProperty.Register<PageControl, Manager>(nameof(Manager));
        public static readonly StyledProperty<PagePresenter> PageProperty = AvaloniaProperty.Register<PageControl, PagePresenter>(nameof(Page));

        public Manager Manager { get => GetValue(ManagerProperty); set => SetValue(ManagerProperty, value); }
        /// <summary>
        /// Выбранная страница (её масштаб применяется при смене)
        /// </summary>
        public PagePresenter Page { get => GetValue(PageProperty); set => SetValue(PageProperty, value); }

        /// <summary>
        /// Null unless the direct parent is a ScalableBorder; every zoom method then returns
        /// without effect.
        /// </summary>
        ScalableBorder Border => Parent as ScalableBorder;
        /// <summary>
        /// Falls back to the manager's current page when Page is not set.
        /// </summary>
        PagePresenter StatePage => Page ?? Manager?.CurrentPage;

        public PageControl()
        {
            // Each mouse stream is forwarded only while Manager is set; events that arrive while
            // it is null are dropped.
            var input = new InputService(this, this);
            input.LeftDown.Subscribe(a => Manager?.LeftDown(a));
            input.LeftUp.Subscribe(a => Manager?.LeftUp(a));
            input.RightDown.Subscribe(a => Manager?.RightDown(a));
            input.RightUp.Subscribe(a => Manager?.RightUp(a));
            input.MiddleDown.Subscribe(a => Manager?.MiddleDown(a));
            input.MiddleUp.Subscribe(a => Manager?.MiddleUp(a));
            input.Move.Subscribe(a => Manager?.Move(a));
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ManagerProperty && Manager != null)
                Manager.Invalidate = () => Dispatcher.UIThread.Post(InvalidateVisual);
            if (change.Property == PageProperty)
            {
                // The saved zoom is applied before the redraw, so the new page is never drawn at
                // the old page's scale.
                UpdateZoomByState();
                InvalidateVisual();
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // The callback is hooked up on attach because the parent, and so Border, is only known
            // then.
            if (Border != null)
                Border.InvalidatedChild = ChildInvalidated;
            UpdateZoomByState();
        }

        /// <summary>
        /// The Painter receives only zoom and cell size, while the offsets go only into the page
        /// state.
        /// </summary>
        void ChildInvalidated(double zoom, double offsetX, double offsetY, double cellSize)
        {
            if (Manager == null)
                return;
            Manager.Painter.Zoom = zoom;
            Manager.Painter.CellSize = cellSize;
            var state = StatePage?.PageState;
            if (state != null)
            {
                state.Zoom = zoom;
                state.OffsetX = offsetX;
                state.OffsetY = offsetY;
                state.CellSize = cellSize;
            }
        }

        /// <summary>
        /// Применяет сохранённые в странице масштаб, сдвиг и размер клетки
        /// </summary>
        public void UpdateZoomByState()
        {
            var state = StatePage?.PageState;
            if (state == null || Border == null)
                return;
            // The values are copied into locals before SetCellSize, so anything it triggers that
            // writes PageState cannot change what SetZoomTo receives.
            double zoom = state.Zoom, x = state.OffsetX, y = state.OffsetY;
            Border.SetCellSize(state.CellSize);
            Border.SetZoomTo(zoom, x, y);
        }

        public void SetZoomingBlocking(bool block)
        {
            if (Border != null)
                Border.zoomingBlocked = block;
        }

        /// <summary>
        /// Сдвигает поле так, чтобы точка схемы оказалась в центре
        /// </summary>
        public void SetFocusOnPoint(double x, double y)
        {
            if (Border == null)
                return;
            var zoom = Border.Zoom;
            // Offsets are capped at 0, so points near the top-left cannot be centred. For an
            // 800×600 border at zoom 2, point (500,400) gives (400−1000, 300−800) = (−600, −500),
            // while point (100,50) gives (200, 200), which is capped to (0, 0).
            Border.SetZoomTo(zoom, Math.Min(0, Border.Bounds.Width / 2 - x * zoom), Math.Min(0, Border.Bounds.Height / 2 - y * zoom));
        }

        public override void Render(DrawingContext context)
        {
            // Nothing is drawn until a positive cell size has been reported.
            if (Manager?.CurrentPage != null && Manager.Painter.CellSize > 0)
                Manager.CurrentPage.Draw(context, Manager.Painter);
        }
    }
}
