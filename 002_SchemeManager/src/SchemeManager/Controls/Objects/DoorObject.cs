/*
 * Door placed on a parent WallObject. Its location is kept as PositionOnWall, a fraction measured
 * from the wall's end point, which is recomputed whenever AbsolutePosition or Parent is set and
 * turned back into coordinates by Position. CanDraw decides whether the door may be drawn given
 * its neighbours and the wall ends, and records the answer in IsVisible. Hit testing goes to the
 * door's Path, and SVG export wraps that path in a door group.
 */
using Avalonia;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using SchemeManager.Models.InfoModels;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;
using System;
using System.Collections.Generic;

namespace SchemeManager.Controls.Objects
{
	public class DoorObject : ObjectBase, IObject, IWallUnit
	{
		#region Properties

		private PointObject absolutePosition;
		private StyleBase styleIfSelected;
		private bool rightSide;
		private double width;
		private double offsetX;
		private double offsetY;
		private PathObject path;
		private WallObject parent;
		private bool pasted;
		private bool right;
		private bool isVisible;
		private double positionOnWall;

		/// <summary>
		/// Works back from the end point: Position = Start + (End − Start)·(1 − PositionOnWall), so
		/// 0 gives EndPoint and 1 gives StartPoint. For Start (0,0), End (100,0) and PositionOnWall
		/// 0.25 the result is (75,0). Returns null while there is no Parent.
		/// </summary>
		public PointObject Position
		{
			get
			{
				if (Parent != null)
				{
                    Vector vectorAB = new Vector(Parent.EndPoint.X - Parent.StartPoint.X, Parent.EndPoint.Y - Parent.StartPoint.Y);
                    PointObject vectorOfDistance = new PointObject(vectorAB.X - vectorAB.X * positionOnWall, vectorAB.Y - vectorAB.Y * positionOnWall);
                    return new PointObject(Parent.StartPoint.X + vectorOfDistance.X, Parent.StartPoint.Y + vectorOfDistance.Y);
				}
				return null;
			}
		}

		public PointObject AbsolutePosition
		{
			get => absolutePosition;
			// Stores the point, then sets PositionOnWall to its distance from Parent.EndPoint
			// divided by Parent.Length; a point 25 from the end of a wall of length 100 gives
			// 0.25, matching the Position example.
			set
			{
				this.Set(ref absolutePosition, value);
				if (Parent != null)
				{
                    Vector vector = new Vector(value.X - Parent.EndPoint.X, value.Y - Parent.EndPoint.Y);
					PositionOnWall = vector.Length / Parent.Length;
				}
			}
		}

		public DoorObject()
		{
			Type = ObjectTypesEnum.Door;
			StyleIfSelected = new StyleBase()
			{
				Fill = ArgbColorModel.FromUInt32(0xDD44AAFF),
				Stroke = ArgbColorModel.FromUInt32(0xFF222222),
				Thickness = 1,
			};
		}

		public StyleBase StyleIfSelected { get => styleIfSelected; set => this.Set(ref styleIfSelected, value); }
		public bool RightSide { get => rightSide; set => this.Set(ref rightSide, value); }
		public double Width { get => width; set => this.Set(ref width, value); }
		public double OffsetX { get => offsetX; set => this.Set(ref offsetX, value); }
		public double OffsetY { get => offsetY; set => this.Set(ref offsetY, value); }
		public PathObject Path { get => path; set => this.Set(ref path, value); }
		public WallObject Parent
		{
			get => parent;
			// Set runs first, so Parent.Length below reads the new wall; this lets
			// AbsolutePosition be assigned before the parent and still produce a PositionOnWall.
			set
			{
				this.Set(ref parent, value);
				if (AbsolutePosition != null && value != null)
				{
                    Vector vector = new Vector(AbsolutePosition.X - value.EndPoint.X, AbsolutePosition.Y - value.EndPoint.Y);
					PositionOnWall = vector.Length / Parent.Length;
				}
			}
		}
		public bool Pasted { get => pasted; set => this.Set(ref pasted, value); }
		public bool Right { get => right; set => this.Set(ref right, value); }
		/// <summary>
		/// Requires Parent. Any other visible unit on the same wall closer than 50 hides this door
		/// and returns false; otherwise the door is visible only if it lies more than 25 from both
		/// wall ends. Reading this property writes IsVisible.
		/// </summary>
		public bool CanDraw
		{
			get
			{
				foreach (IWallUnit unit in Parent.Children)
				{
					if (unit != this)
					{
                        Vector vector = new Vector(unit.Position.X - Position.X, unit.Position.Y - Position.Y);
						if (vector.Length < 50 && unit.IsVisible)
						{
							IsVisible = false;
							return false;
						}
					}
				}
                Vector vector1 = new Vector(Position.X - Parent.StartPoint.X, Position.Y - Parent.StartPoint.Y);
                Vector vector2 = new Vector(Position.X - Parent.EndPoint.X, Position.Y - Parent.EndPoint.Y);
				IsVisible = vector1.Length > 25 && vector2.Length > 25;
				return IsVisible;
			}
		}
		public bool IsVisible { get => isVisible; set => this.Set(ref isVisible, value); }
		public double PositionOnWall { get => positionOnWall; set => this.Set(ref positionOnWall, value); }
		#endregion

		#region Methods

		#region Public
		public override object Copy()
		{
			throw new NotImplementedException();
		}

        public override void Draw(object dc, Painter painter, double dx, double dy)
        {
            object state = BeginTransform(dc, painter);
            painter.Draw(dc, this, dx, dy);
            EndTransform(dc, painter, state);
        }
        public override IEnumerable<PointObject> GetPoints()
		{
			yield return Position;
			yield break;
		}
		public override bool CheckContains(PointObject point)
		{
			return Path.CheckContains(point);
		}
		public override void Move(double dx, double dy)
		{
			throw new NotImplementedException();
		}
		public override string ToSvgString()
		{
			// If the path currently holds the selection style (compared by reference), the normal
			// Style is swapped in for export and the selection style is put back afterwards, so
			// the markup carries the unselected look.
			bool changeLocal = Path.Style == StyleIfSelected;
			if (changeLocal)
				Path.Style = Style;
			string svgMarkup = $"<g class=\"door\" open_side_y=\"{RightSide}\" open_side_x=\"{Right}\">{Path.ToSvgString()}</g>";
			if (changeLocal)
				path.Style = StyleIfSelected;
			return svgMarkup;
		}
		#endregion

		#endregion
	}
}
