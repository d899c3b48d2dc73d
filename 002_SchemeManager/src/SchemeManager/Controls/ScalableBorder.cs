/*
 * Border that pans and zooms its one child by keeping an affine matrix and applying it as the
 * child's render transform. When a child is attached, pointer and key handlers are hooked on the
 * border. A middle-button drag pans through MoveDeltaTo and MoveTo, and the wheel zooms through
 * ZoomDeltaTo and ZoomTo while no modifier is held. Alt plus the wheel doubles or halves a cell
 * size instead. Each accepted change ends in Invalidate, which publishes the matrix scale,
 * translation and pending cell size as properties, calls InvalidatedChild and pushes the matrix to
 * the child. Key events reach the border only when it has focus, and the constructor makes it
 * focusable.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Media;
using SchemeManager.Enums;
using System;
using System.Linq;
using System.Reactive.Linq;

namespace SchemeManager.Controls
{
    public class ScalableBorder : Border
    {
        /// <summary>
        /// Row-vector affine transform of the child: M11 and M22 hold the zoom and are kept equal,
        /// and M31 and M32 hold the translation. It is reset to identity on every attach and
        /// detach.
        /// </summary>
        Avalonia.Matrix matrix;

        /// <summary>
        /// Bound on the magnitude of the accumulated wheel delta in scale; ZoomDeltaTo refuses any
        /// step that would push |scale| past it.
        /// </summary>
        double scaleLimit = 8;

        /// <summary>
        /// Pending cell size; it becomes cellSize only when Invalidate runs with a child attached.
        /// </summary>
        double newCellSize;

        Control element;

        /// <summary>
        /// Kept in a field so DetachElement can remove the same delegate instance that
        /// AttachElement added to KeyDown and KeyUp.
        /// </summary>
        EventHandler<KeyEventArgs> onKey;

        /// <summary>
        /// Invoked by Invalidate with zoom, X offset, Y offset and cell size, in that order.
        /// </summary>
        public Action<double,double,double,double> InvalidatedChild { get; set; }

        /// <summary>
        /// When true, the wheel with no modifier held does nothing instead of zooming.
        /// </summary>
        public bool zoomingBlocked;

        #region Properties

        /// <summary>
        /// Defines the <see cref="Zoom"/> property.
        /// </summary>
        public static readonly DirectProperty<ScalableBorder, double> ZoomProperty =
            AvaloniaProperty.RegisterDirect<ScalableBorder, double>(
                nameof(Zoom),
                o => o.Zoom,
                unsetValue: 1d);

        /// <summary>
        /// Defines the <see cref="OffsetX"/> property.
        /// </summary>
        public static readonly DirectProperty<ScalableBorder, double> OffsetXProperty =
            AvaloniaProperty.RegisterDirect<ScalableBorder, double>(
                nameof(OffsetX),
                o => o.OffsetX);

        /// <summary>
        /// Defines the <see cref="OffsetY"/> property.
        /// </summary>
        public static readonly DirectProperty<ScalableBorder, double> OffsetYProperty =
            AvaloniaProperty.RegisterDirect<ScalableBorder, double>(
                nameof(OffsetY),
                o => o.OffsetY);

        /// <summary>
        /// Zoom speed
        /// </summary>
        public static AvaloniaProperty<double> ZoomSpeedProperty = AvaloniaProperty.Register<ScalableBorder, double>(nameof(ZoomSpeed), 1.2d, defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Defines the <see cref="CellSize"/> property.
        /// </summary>
        public static readonly DirectProperty<ScalableBorder, double> CellSizeProperty =
            AvaloniaProperty.RegisterDirect<ScalableBorder, double>(
                nameof(CellSize),
                o => o.CellSize,
                unsetValue: 1d);

        private double zoom;
        private double offsetX;
        /// <summary>
        /// Running totals of the shifts made by ZoomTo's zoom-about-point steps; kept at or below
        /// zero and reset to zero when a step would make either one positive.
        /// </summary>
        private double absoluteX;
        private double absoluteY;
        /// <summary>
        /// Running sum of raw wheel deltas, not a zoom factor; ZoomDeltaTo keeps its magnitude
        /// within scaleLimit.
        /// </summary>
        private double scale;
        private double offsetY;
        private double cellSize;

        /// <summary>
        /// Gets the current zoom level of the control.
        /// </summary>
        public double Zoom => zoom;

        /// <summary>
        /// Gets the current X offset of the control.
        /// </summary>
        public double OffsetX => offsetX;

        public double AbsoluteX => absoluteX;
        public double AbsoluteY => absoluteY;

        public double Scale => scale;

        public double ScaleLimit => scaleLimit;

        /// <summary>
        /// Gets the current Y offset of the control.
        /// </summary>
        public double OffsetY => offsetY;

        public double ZoomSpeed
        {
            get { return (double)GetValue(ZoomSpeedProperty); }
            set { SetValue(ZoomSpeedProperty, value); }
        }
        /// <summary>
        /// Cell size for alignment
        /// </summary>
        public double CellSize => cellSize;

        #endregion

        public ScalableBorder()
        {
            matrix = Avalonia.Matrix.Identity;
            this.Focusable = true;
            this.Background = Brushes.Transparent;

            this.AttachedToVisualTree += ZoomBorder_AttachedToVisualTree;
            this.DetachedFromVisualTree += ZoomBorder_DetachedFromVisualTree;

            this.zoomingBlocked = false;

            // The observable emits the current Child on subscription and on each later change, so
            // a child that is already set also gets attached.
            this.GetObservable(ChildProperty).Subscribe(ChildChanged);
        }

        private void ZoomBorder_DetachedFromVisualTree(object sender, VisualTreeAttachmentEventArgs e)
        {
            DetachElement();
        }

        private void ZoomBorder_AttachedToVisualTree(object sender, VisualTreeAttachmentEventArgs e)
        {
            // Re-attaches the current child after the border re-enters the tree, because leaving
            // the tree dropped all handlers.
            ChildChanged(this.Child);
        }
        
        /// <summary>
        /// True between a middle-button press and its release; while it is set, pointer moves pan
        /// the child.
        /// </summary>
        public bool capturedToMove;

        /// <summary>
        /// Last pointer position in the child's coordinates, updated on every move, so the first
        /// delta of a drag is measured from the last hover point.
        /// </summary>
        double lastX;
        double lastY;

        /// <summary>
        /// Flags for the modifier keys currently held, kept up to date by onKey from KeyDown and
        /// KeyUp.
        /// </summary>
        public SchemeManager.Enums.ShortcutStates shortcutState { get; set; }

        /// <summary>
        /// Detaches any tracked child first and then attaches the new one; a null child or the
        /// child already tracked changes nothing.
        /// </summary>
        private void ChildChanged(Control _element)
        {
            if (_element != null && _element != element && element != null)
            {
                DetachElement();
            }
            if (_element != null && _element != element)
            {
                AttachElement(_element);
                
            }
        }

        private void AttachElement(Control _element)
        {
            if (_element != null)
            {
                // Each attach starts from an unscaled, untranslated view.
                matrix = Avalonia.Matrix.Identity;
                element = _element;

                this.PointerWheelChanged += ZoomBorder_PointerWheelChanged;
                this.PointerPressed += ScalableBorder_PointerPressed;
                this.PointerReleased += ScalableBorder_PointerReleased;
                this.PointerMoved += ScalableBorder_PointerMoved;

                onKey = (sender, value) =>
                {
                    if (value is KeyEventArgs KE)
                    {
                        // Alt
                        if (KE.Key ==Avalonia.Input.Key.LeftAlt
                            || KE.Key == Avalonia.Input.Key.RightAlt)
                        {
                            // The same delegate serves both KeyDown and KeyUp, so the routed event
                            // tells a press from a release.
                            if (KE.RoutedEvent == KeyDownEvent)
                            {
                                shortcutState |= ShortcutStates.Alt;
                            }
                            else
                            {
                                shortcutState &= ~ShortcutStates.Alt;
                            }
                            // Only Alt events are marked handled; Ctrl and Shift events keep
                            // routing.
                            value.Handled = true;
                        }
                        // Ctrl
                        else if (KE.Key == Avalonia.Input.Key.LeftCtrl
                            || KE.Key == Avalonia.Input.Key.RightCtrl)
                        {
                            if (KE.RoutedEvent == KeyDownEvent)
                            {
                                shortcutState |= ShortcutStates.Ctrl;
                            }
                            else
                            {
                                shortcutState &= ~ShortcutStates.Ctrl;
                            }
                        }
                        // Shift
                        else if (KE.Key == Avalonia.Input.Key.LeftShift
                            || KE.Key == Avalonia.Input.Key.RightShift)
                        {
                            if (KE.RoutedEvent == KeyDownEvent)
                            {
                                shortcutState |= ShortcutStates.Shift;
                            }
                            else
                            {
                                shortcutState &= ~ShortcutStates.Shift;
                            }
                        }
                    }
                };
                this.KeyDown += onKey;
                this.KeyUp += onKey;
            }
        }

        private void ScalableBorder_PointerMoved(object sender, PointerEventArgs e)
        {
            if(capturedToMove)
            {
                // The position is read in the child's own coordinates, which undo the current
                // zoom; MoveTo multiplies the delta by M11 to get border pixels back.
                var fpos = e.GetPosition(element);

                // Moving the pointer right gives a negative dX, so MoveTo raises M31 and the
                // content follows the pointer.
                var dX = lastX- fpos.X ;
                var dY = lastY - fpos.Y;

                MoveDeltaTo(dX, dY);
            }

            lastX = e.GetPosition(element).X;
            lastY =e.GetPosition(element).Y;
            
        }

        private void ScalableBorder_PointerReleased(object sender, PointerReleasedEventArgs e)
        {
            // Only a middle-button release ends the drag; releasing any other button leaves it
            // active.
            if (e.GetCurrentPoint(this).Properties.PointerUpdateKind== PointerUpdateKind.MiddleButtonReleased)
            {
                capturedToMove = false;
            }
        }

        private void ScalableBorder_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // captured if only middle btn pressed
            if (element == null)
                return;

            if (e.GetCurrentPoint(this).Properties.PointerUpdateKind == PointerUpdateKind.MiddleButtonPressed)
            {
                capturedToMove = true;
            }

        }

        public void MoveDeltaTo(double x,double y)
        {
            MoveTo(x, y);
        }

        /// <summary>
        /// Translate to custom absolute x,y cordinates
        /// </summary>
        /// <param name="x">x positive to move to left, negative to move to right</param>
        /// <param name="y">y positive to move to top, negative to move to bottom</param>
        public void MoveTo(double x, double y)
        {
            // MoveTo treats x and y as a shift relative to the current translation, scaled by the
            // zoom. Example: with M11 2, M31 -10 and x 3, the new value is -10 - 6 = -16.
            var xCord = matrix.M31 - (matrix.M11 * x);
            var yCord = matrix.M32 - (matrix.M22 * y);

            // The move is taken only when both new offsets are at or below zero, so the child's
            // top-left corner never enters the border's area. If either axis would go positive,
            // the move on both axes is dropped.
            if (xCord <= 0 && yCord <= 0)
                {
                    // Rebuilt with zero shear terms and the current zoom, so only the translation
                    // changes.
                    matrix = new Avalonia.Matrix(matrix.M11, 0, 0, matrix.M22, xCord, yCord);
                Invalidate();
                }
        }


        private void DetachElement()
        {
            if (element != null)
            {
                this.PointerWheelChanged -= ZoomBorder_PointerWheelChanged;
                this.PointerPressed -= ScalableBorder_PointerPressed;
                this.PointerReleased -= ScalableBorder_PointerReleased;
                this.PointerMoved -= ScalableBorder_PointerMoved;
                this.KeyDown -= onKey;
                this.KeyUp -= onKey;

                // Removes the transform from the outgoing child; the Zoom and offset properties
                // keep their last values until the next Invalidate.
                element.RenderTransform = null;
                element = null;
                matrix = Avalonia.Matrix.Identity;
            }
        }

        /// <summary>
        /// The modifier state picks the action. With none held, the wheel zooms unless
        /// zoomingBlocked is set. With exactly Alt held, it steps the cell size. Any other
        /// combination clears all recorded modifiers and does nothing else.
        /// </summary>
        private void ZoomBorder_PointerWheelChanged(object sender, PointerWheelEventArgs e)
        {
            if (element == null)
                return;

            // shortcut off
            if (shortcutState == ShortcutStates.None)
            {
                if(!zoomingBlocked)
                {
                    var pos = e.GetPosition(element);

                    // Zooms about the child's origin (0, 0), so ZoomTo's translation terms are
                    // zero and absoluteX and absoluteY stay unchanged.
                    ZoomDeltaTo(e.Delta.Y, 0, 0);
                }
            }
            // cell size change
            else if (shortcutState == ShortcutStates.Alt)
            {
                // Only the wheel's direction counts; a delta of 0 gives 0, which ChangeCellsSize
                // treats as growing.
                int dir = Math.Sign(e.Delta.Y);

                ChangeCellsSize(dir);
            }
            else
            {
                shortcutState = ShortcutStates.None;
            }
            
        }

        /// <summary>
        /// Halves the last applied size on a negative direction only while it is above 1.6, so 3.2
        /// becomes 1.6 and then stops. Otherwise it doubles. Invalidate runs in every case and
        /// reapplies the unchanged matrix.
        /// </summary>
        public void ChangeCellsSize(int dir)
        {
            if (dir < 0)
            {
                if (CellSize > 1.6)
                {
                    newCellSize = cellSize / 2;
                }
            }
            else
            {
                newCellSize = cellSize * 2;
            }

            Invalidate();
        }
        /// <summary>
        /// Zoom delta from custom x,y cordinates
        /// </summary>
        public void ZoomDeltaTo(double delta, double x, double y)
        {
            // scale accumulates raw wheel deltas. A step counts only if |scale| stays within
            // |scaleLimit| after adding the delta; otherwise the addition is undone. Example:
            // scale 7.5 plus delta 1 gives 8.5, which is above 8, so scale returns to 7.5 and no
            // zoom happens.
            if (Math.Abs(scaleLimit) - Math.Abs(scale) >= 0)
            {
                scale += delta;
                if (Math.Abs(scaleLimit) - Math.Abs(scale) >= 0)
                {
                    // The size of the delta is ignored here: a positive delta multiplies the zoom
                    // by ZoomSpeed, and any other delta divides it by ZoomSpeed.
                    ZoomTo(
                        delta > 0 ? ZoomSpeed : 1 / ZoomSpeed,
                        x, y);
                }
                else
                {
                    scale -= delta;
                }
            }
            
        }
        /// <summary>
        /// Zoom to custom x,y cordinates
        /// </summary>
        public void ZoomTo(double zoom, double x, double y)
        {
            // Zooming by a factor about (x, y) shifts the content by x - zoom*x. Example: x 100
            // with zoom 1.2 adds -20, while zoom 1/1.2 adds about 16.7.
            absoluteX += x - (zoom * x);
            absoluteY += y - (zoom * y);

            // The step applies only while both running totals are at or below zero; otherwise both
            // totals reset to zero and the matrix is left as it was.
            if (absoluteX <= 0 && absoluteY <= 0)
            {
                // The new scale is multiplied in front of the current matrix, so scaling about (x,
                // y) happens in the child's coordinates before the existing zoom and pan.
                matrix = new Avalonia.Matrix(zoom, 0, 0, zoom, x - (zoom * x), y - (zoom * y)) * matrix;
                Invalidate();
            }
            else
            {
                absoluteX = 0;
                absoluteY = 0;
            }
        }

        /// <summary>
        /// Zoom by custom zoom, and translate 
        /// </summary>
        /// <param name="zoom">zomm</param>
        /// <param name="x">move to absolute x value, magrin-left</param>
        /// <param name="y">move to absolute y value, margin-top</param>
        public void SetZoomTo(double zoom, double x, double y)
        {
            // Replaces the whole matrix without touching scale or absoluteX and absoluteY, so
            // later wheel limits still follow the old running totals.
            matrix = new Matrix(zoom, 0, 0, zoom, x, y);

            Invalidate();
        }

        public void SetCellSize(double cellSize)
        {
            newCellSize = cellSize;

            Invalidate();
        }

        /// <summary>
        /// Does nothing without a child, so a cell size set before attach stays pending. Otherwise
        /// it publishes M11 as Zoom, M31 and M32 as offsets and the pending size as CellSize,
        /// raising each change with its old value.
        /// </summary>
        public void Invalidate()
        {
            if (element != null)
            {
                var oldZoom = zoom;
                var oldOffsetX = offsetX;
                var oldOffsetY = offsetY;
                var oldCellSize = cellSize;

                zoom = matrix.M11;
                offsetX = matrix.M31;
                offsetY = matrix.M32;
                cellSize = newCellSize;

                RaisePropertyChanged(ZoomProperty, oldZoom, zoom);
                RaisePropertyChanged(OffsetXProperty, oldOffsetX, offsetX);
                RaisePropertyChanged(OffsetYProperty, oldOffsetY, offsetY);
                RaisePropertyChanged(CellSizeProperty, oldCellSize, cellSize);

                InvalidatedChild?.Invoke(matrix.M11, matrix.M31,matrix.M32,newCellSize);

                // A relative origin of (0, 0) makes the matrix act from the child's top-left,
                // matching the offsets reported above.
                element.RenderTransformOrigin = new RelativePoint(new Point(0, 0), RelativeUnit.Relative);
                element.RenderTransform = new MatrixTransform(matrix);
                element.InvalidateVisual();
            }
        }
    }
}
