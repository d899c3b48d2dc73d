/*
 * Straight segment between Start and End, drawn through the Painter inside the base transform and
 * moved by shifting both endpoints.
 */
using Avalonia;
using Avalonia.Media;
using SchemeManager.Enums;
using SchemeManager.Models;
using SchemeManager.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SchemeManager.Controls.Objects
{
    public class LineObject : ObjectBase
    {
        #region Field
        private PointObject start;
        private PointObject end;
        #endregion

        #region Properties

        public PointObject Start { get => start; set { this.Set(ref start, value); } }

        public PointObject End { get => end; set { this.Set(ref end, value); } }

        #endregion

        #region Methods

        public LineObject()
        {
            Type = ObjectTypesEnum.Line;
        }

        public override object Copy() { throw new NotImplementedException(); }

        #region Public

        public override void Draw(object dc, Painter painter, double dx, double dy)
        {
            object state = BeginTransform(dc, painter);
            painter.Draw(dc, this, dx, dy);
            EndTransform(dc, painter, state);
        }

        public override IEnumerable<PointObject> GetPoints()
        {
            yield return Start;
            yield return End;
            yield break;
        }

        /// <summary>
        /// Sums signed angles seen from the point over consecutive vertices; with only Start and
        /// End this is one angle, the acos of the normalised dot product signed by the determinant.
        /// For Start (0,0), End (2,0) and point (1,1) it gives +π/2 ≈ 1.57, which rounds to 2, so
        /// the result is true; point (1,5) gives about 0.40, which rounds to 0, so false. A point
        /// exactly on the line has determinant 0 and yields false, while a point on an endpoint
        /// gives a zero length and NaN, which is unequal to 0.
        /// </summary>
        public override bool CheckContains(PointObject point)
        {
            double angle = 0d;
            List<PointObject> points = GetPoints().ToList();
            for (int i = 1; i < points.Count(); i++)
            {
                Vector a = new Vector(points[i - 1].X - point.X, points[i - 1].Y - point.Y);
                Vector b = new Vector(points[i].X - point.X, points[i].Y - point.Y);
                var matrix = new Matrix(a.X, a.Y, b.X, b.Y, 0, 0);

                double ang = Math.Acos(a * b / (a.Length * b.Length)) * Math.Sign(matrix.GetDeterminant());
                angle = angle + ang;
            }
            angle = Math.Round(angle);
            return angle != 0d;
        }


        public override void Move(double dx, double dy)
        {
            Start.Move(dx, dy);
            End.Move(dx, dy);
        }

        #endregion

        #endregion

    }
}
