/*
 * A tip made of an anchor position, a TextObject and a RectangleObject frame. Hit-testing and
 * handle points come from the frame alone, and drawing goes through the painter inside the tip's
 * transform. Move shifts the anchor, the frame and the text by the same amount, so they stay
 * aligned.
 */
using Avalonia;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;
using System;
using System.Collections.Generic;

namespace SchemeManager.Controls.Objects
{
    public class TipObject : ObjectBase
    {
        TextObject text;

        /// <summary>
        /// Frame must be set, since it alone decides containment.
        /// </summary>
        public override bool CheckContains(PointObject point)
        {
            return Frame.CheckContains(point);
        }

        public PointObject Position { get; set; }
        public TextObject Text 
        { 
            get 
            { 
                return text; 
            }
            set
            {
                Set(ref text, value);
            }
        }
        public RectangleObject Frame { get; set; }


        public override object Copy()
        {
            throw new NotImplementedException();
        }

        public override void Draw(object dc, Painter painter, double dx, double dy)
        {
            object oldTransform = BeginTransform(dc, painter);
            painter.Draw(dc, this, dx, dy);
            EndTransform(dc, painter, oldTransform);

        }

        public override IEnumerable<PointObject> GetPoints()
        {
            return Frame.GetPoints();
        }

        public override void Move(double dx, double dy)
        {
            // Position, Frame and Text must all be non-null here.
            Position.X += dx;
            Position.Y += dy;
            Frame.Move(dx, dy);
            Text.Move(dx, dy);
        }
    }
}
