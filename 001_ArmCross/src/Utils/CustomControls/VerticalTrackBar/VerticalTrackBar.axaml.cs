/*
 * Implements a vertical slider whose thumb ("track") moves inside a canvas through a vertical
 * TranslateTransform. Value runs from 0 to 100 as a share of the free travel, which is the canvas
 * height minus the thumb height. Value changes in three ways: the buttons or TopStep/BottomStep
 * step it by ChangeValue, a press on the canvas jumps the thumb to that spot, and dragging the
 * thumb raises DragStarted, DragDelta and DragCompleted, with DragDelta handled internally. Each
 * of these sets the transform, recomputes Value and raises TrackChanged only when Value differs
 * from before. Hot points are 2×2 rectangles drawn on the canvas and redrawn whenever the canvas
 * bounds change.
 */
using ArmCross.Utils.CustomControls.EventsViewer;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Transformation;
using Avalonia.Utilities;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArmCross.Utils.CustomControls.VerticalTrackBar
{
	public class VerticalTrackBar : UserControl
	{
		/// <summary>
		/// Holds the hot point rectangles and receives presses that jump the thumb; its height sets
		/// the travel range.
		/// </summary>
		private Canvas canvas;
		/// <summary>
		/// The thumb's position exists only as the Y of a TranslateTransform on its
		/// RenderTransform, not as canvas coordinates.
		/// </summary>
		private UserControl track;
		/// <summary>
		/// These are bubbling routed events, so parent controls can watch a drag as well; the
		/// pointer handlers on the thumb raise them.
		/// </summary>
		public static readonly RoutedEvent<VectorEventArgs> DragStartedEvent =
			RoutedEvent.Register<VerticalTrackBar, VectorEventArgs>(nameof(DragStarted), RoutingStrategies.Bubble);
		public static readonly RoutedEvent<VectorEventArgs> DragDeltaEvent =
			RoutedEvent.Register<VerticalTrackBar, VectorEventArgs>(nameof(DragDelta), RoutingStrategies.Bubble);
		public static readonly RoutedEvent<VectorEventArgs> DragCompletedEvent =
			RoutedEvent.Register<VerticalTrackBar, VectorEventArgs>(nameof(DragCompleted), RoutingStrategies.Bubble);

		/// <summary>
		/// Kept in insertion order; duplicates are allowed and nothing removes entries.
		/// </summary>
		private List<HotPoint> hotPoints { get; set; } = new();

		public event TrackChangedHandler TrackChanged;

		/// <summary>
		/// Pointer location inside the thumb at press time; it is set only between press and
		/// release, and OnPointerMoved raises DragDelta only while it is set.
		/// </summary>
		private Point? position;

		/// <summary>
		/// Percent of travel from the top: 0 puts the thumb at the top and 100 at the bottom.
		/// </summary>
		public double Value { get; private set; } = 0;
		public double ChangeValue { get; set; } = 5;

		public event EventHandler<VectorEventArgs> DragStarted
		{
			add => AddHandler(DragStartedEvent, value);
			remove => RemoveHandler(DragStartedEvent, value);
		}

		public event EventHandler<VectorEventArgs> DragDelta
		{
			add => AddHandler(DragDeltaEvent, value);
			remove => RemoveHandler(DragDeltaEvent, value);
		}

		public event EventHandler<VectorEventArgs> DragCompleted
		{
			add => AddHandler(DragCompletedEvent, value);
			remove => RemoveHandler(DragCompletedEvent, value);
		}

		/// <summary>
		/// The named parts canvas, track, btnTop and btnBottom must exist in the XAML. The control
		/// subscribes to its own DragDelta event so that dragging moves the thumb, and it redraws
		/// hot points when the canvas is resized.
		/// </summary>
		public VerticalTrackBar()
		{
			InitializeComponent();
			canvas = this.FindControl<Canvas>("canvas");
			track = this.FindControl<UserControl>("track");
			this.FindControl<Button>("btnTop").Click += OnBtnTopClick;
			this.FindControl<Button>("btnBottom").Click += OnBtnBottomClick;
			canvas.PointerPressed += onCanvasPointerPressed;
			canvas.PropertyChanged += (s, e) =>
			{
				if (e.Property == BoundsProperty)
					RedrawHotPoints();
			};
			track.PointerPressed += onPointerPressed;
			track.PointerReleased += OnPointerReleased;
			track.PointerMoved += OnPointerMoved;
			DragDelta += (s, e) => OnDragDelta(e);
		}

		/// <summary>
		/// Moves the thumb up by ChangeValue percent, stopping at 0. Example: canvas 200 high,
		/// thumb 40, so travel is 160; Value 30 with ChangeValue 5 becomes 25, and the offset is
		/// 1.6 × 25 = 40 pixels.
		/// </summary>
		public void TopStep()
		{
			if (Value == 0)
				return;

			var canvasSize = canvas.Bounds.Height;
			var translateY = (track.RenderTransform as TranslateTransform)?.Y ?? 0;
			var delta = canvasSize - track.Height;

			var tmp = Value;

			Value = Value - ChangeValue > 0 ? Value - ChangeValue : 0;

			var valueInPixels = (delta / 100) * Value;
			// The clamp keeps the thumb inside the travel range even when the computed offset
			// falls outside it.
			if (valueInPixels < 0)
				valueInPixels = 0;
			if (valueInPixels > delta)
				valueInPixels = delta;
			var t = new TranslateTransform(0, valueInPixels);
			track.RenderTransform = t;

			if (tmp != Value)
				TrackChanged?.Invoke(this, Value);
		}

		/// <summary>
		/// Mirror of TopStep, stopping at 100. With travel 160, a Value of 97 plus a step of 5
		/// becomes 100, and the offset is 160.
		/// </summary>
		public void BottomStep()
		{
			if (Value == 100)
				return;

			var canvasSize = canvas.Bounds.Height;
			var translateY = (track.RenderTransform as TranslateTransform)?.Y ?? 0;
			var delta = canvasSize - track.Height;

			var tmp = Value;

			Value = Value + ChangeValue < 100 ? Value + ChangeValue : 100;

			var valueInPixels = (delta / 100) * Value;
			if (valueInPixels < 0)
				valueInPixels = 0;
			if (valueInPixels > delta)
				valueInPixels = delta;
			var t = new TranslateTransform(0, valueInPixels);
			track.RenderTransform = t;

			if (tmp != Value)
				TrackChanged?.Invoke(this, Value);
		}

		/// <summary>
		/// Redraws only the markers of this brush's colour, so markers of other colours stay in
		/// place.
		/// </summary>
		public void AddHotPoint(double value, ISolidColorBrush brush)
		{
			HotPoint hp = new HotPoint(value, brush);
			hotPoints.Add(hp);
			RedrawHotPoints(brush);
		}

		/// <summary>
		/// With no brush it clears the canvas and redraws every hot point; with a brush it replaces
		/// only the rectangles whose fill colour matches that brush.
		/// </summary>
		private void RedrawHotPoints(ISolidColorBrush? brush = null)
		{
			var canvasSize = canvas.Bounds.Height;
			var delta = canvasSize - track.Height;

			if (brush == null)
			{
				canvas.Children.Clear();
				var hotPointGroup = hotPoints.ToList();
				for (int i = 0; i < hotPointGroup.Count; ++i)
				{
					// Uses the same percent-to-pixel mapping as the thumb, shifted by half the
					// thumb height to line up with the thumb's centre. Example: travel 160, thumb
					// 40, value 50 gives 80 + 20 = 100.
					var canvasPosition = (delta / 100) * hotPointGroup[i].Position;
					var rect = new Avalonia.Controls.Shapes.Rectangle() { Width = 2, Height = 2, Fill = hotPointGroup[i].Color };
					canvas.Children.Add(rect);
					var position = canvasPosition + track.Height / 2;

					if (position < 0)
						position = 0;
					if (position > delta)
						position = delta;
					Canvas.SetTop(rect, position);
					Canvas.SetLeft(rect, 0);
				}
			}
			else
			{
				// Colours are compared by their packed 32-bit ARGB value, so separate brushes with
				// the same colour fall into one group.
				var hotPointGroup = hotPoints.Where(item => item.Color.Color.ToUint32() == brush.Color.ToUint32()).ToList();
				var oldRects = canvas.Children.Where(item => item is Avalonia.Controls.Shapes.Rectangle && ((Avalonia.Controls.Shapes.Rectangle)item).Fill as ISolidColorBrush != null && ((ISolidColorBrush)((Avalonia.Controls.Shapes.Rectangle)item).Fill).Color.ToUint32() == brush.Color.ToUint32()).Select(item => item as Avalonia.Controls.Shapes.Rectangle).ToList();
				canvas.Children.RemoveAll(oldRects);
				for (int i = 0; i < hotPointGroup.Count; ++i)
				{
					var canvasPosition = (delta / 100) * hotPointGroup[i].Position;
					var rect = new Avalonia.Controls.Shapes.Rectangle() { Width = 2, Height = 2, Fill = hotPointGroup[i].Color };
					canvas.Children.Add(rect);

					var position = canvasPosition + track.Height / 2;
					if (position < 0)
						position = 0;
					if (position > delta)
						position = delta;
					Canvas.SetTop(rect, position);
					Canvas.SetLeft(rect, 0);
				}
			}
		}

		/// <summary>
		/// Centres the thumb on the pressed point and works Value back from the offset. Example:
		/// travel 160, thumb 40, press at y = 100 gives offset 80, so Value is 80 / 1.6 = 50.
		/// </summary>
		private void onCanvasPointerPressed(object sender, PointerPressedEventArgs e)
		{
			var canvasSize = canvas.Bounds.Height;
			var translateY = (track.RenderTransform as TranslateTransform)?.Y ?? 0;
			var delta = canvasSize - track.Height;

			Point point = e.GetPosition(canvas);
			double position = point.Y - track.Height / 2;

			if (position < 0)
				position = 0;

			if (position > delta)
				position = delta;

			var t = new TranslateTransform(0, position);
			track.RenderTransform = t;
			e.Handled = true;

			var tmp = Value;

			Value = position / (delta / 100);

			if (tmp != Value)
				TrackChanged?.Invoke(this, Value);
		}

		/// <summary>
		/// Same steps as TopStep, and it also marks the click handled.
		/// </summary>
		private void OnBtnTopClick(object sender, RoutedEventArgs e)
		{
			if (Value == 0)
				return;

			var canvasSize = canvas.Bounds.Height;
			var translateY = (track.RenderTransform as TranslateTransform)?.Y ?? 0;
			var delta = canvasSize - track.Height;

			var tmp = Value;

			Value = Value - ChangeValue > 0 ? Value - ChangeValue : 0;

			var valueInPixels = (delta / 100) * Value;
			if (valueInPixels < 0)
				valueInPixels = 0;
			if (valueInPixels > delta)
				valueInPixels = delta;
			var t = new TranslateTransform(0, valueInPixels);
			track.RenderTransform = t;

			e.Handled = true;

			if (tmp != Value)
				TrackChanged?.Invoke(this, Value);
		}

		/// <summary>
		/// Same steps as BottomStep, and it also marks the click handled.
		/// </summary>
		private void OnBtnBottomClick(object sender, RoutedEventArgs e)
		{
			if (Value == 100)
				return;

			var canvasSize = canvas.Bounds.Height;
			var translateY = (track.RenderTransform as TranslateTransform)?.Y ?? 0;
			var delta = canvasSize - track.Height;

			var tmp = Value;

			Value = Value + ChangeValue < 100 ? Value + ChangeValue : 100;

			var valueInPixels = (delta / 100) * Value;
			if (valueInPixels < 0)
				valueInPixels = 0;
			if (valueInPixels > delta)
				valueInPixels = delta;
			var t = new TranslateTransform(0, valueInPixels);
			track.RenderTransform = t;

			e.Handled = true;

			if (tmp != Value)
				TrackChanged?.Invoke(this, Value);
		}

		protected virtual void OnDragStarted(VectorEventArgs e)
		{
			return;
		}

		protected virtual void OnDragCompleted(VectorEventArgs e)
		{
			return;
		}

		/// <summary>
		/// Adds the drag offset to the current translation and clamps the result. The height comes
		/// from the event source, which is this control when OnPointerMoved raises the event. The
		/// travel here is the control height minus 48 and minus the thumb height, and Value is
		/// recomputed from the clamped offset.
		/// </summary>
		protected virtual void OnDragDelta(VectorEventArgs e)
		{
			double canvasSize = e.Source is VerticalTrackBar ? (e.Source as VerticalTrackBar).Bounds.Height : 0;
			var translateY = (track.RenderTransform as TranslateTransform)?.Y ?? 0;
			var tmpPosition = e.Vector.Y + translateY;

			double delta = canvasSize - (48 + track.Height);

			if (tmpPosition < 0)
				tmpPosition = 0;

			if (tmpPosition > delta)
				tmpPosition = delta;

			var t = new TranslateTransform(0, tmpPosition);
			track.RenderTransform = t;
			e.Handled = true;

			var tmp = Value;

			Value = tmpPosition / (delta / 100);

			if (tmp != Value)
				TrackChanged?.Invoke(this, Value);
		}

		/// <summary>
		/// Captures the pointer on the thumb so that moves and the release still arrive when the
		/// pointer leaves it, and records where inside the thumb the press happened.
		/// </summary>
		private void onPointerPressed(object sender, PointerPressedEventArgs e)
		{
			e.Pointer.Capture(track);
			e.Handled = true;

			position = e.GetPosition(track);

			var args = new VectorEventArgs { RoutedEvent = DragStartedEvent, Vector = position.Value };

			RaiseEvent(args);
		}

		private void OnPointerReleased(object sender, PointerReleasedEventArgs e)
		{
			// Releases the capture and clears position, so later moves no longer drag the thumb.
			e.Pointer.Capture(null);
			e.Handled = true;
			position = null;

			var args = new VectorEventArgs { RoutedEvent = DragCompletedEvent, Vector = e.GetPosition(this) };

			RaiseEvent(args);
		}

		/// <summary>
		/// The offset is measured in the thumb's own coordinates, and the thumb moves with each
		/// delta. Each event therefore reports only the movement since the thumb last moved, which
		/// OnDragDelta adds to the current translation.
		/// </summary>
		private void OnPointerMoved(object sender, PointerEventArgs e)
		{
			if (position is Point p)
			{
				var args = new VectorEventArgs { RoutedEvent = DragDeltaEvent, Vector = e.GetPosition(track) - p };

				RaiseEvent(args);
			}
		}

		/// <summary>
		/// Must run before the FindControl lookups in the constructor.
		/// </summary>
		private void InitializeComponent()
		{
			AvaloniaXamlLoader.Load(this);
		}
	}
}
