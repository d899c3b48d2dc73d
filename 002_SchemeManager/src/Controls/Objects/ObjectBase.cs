/*
 * Abstract base for drawable scheme objects. It stores a transform, a style, fill and stroke flags
 * and an object type through Set, and leaves copying, drawing, moving, point listing and hit
 * testing to subclasses. Subclass Draw methods wrap their Painter call between BeginTransform and
 * EndTransform, and IsExtremePoint tests the vertices that the subclass's GetPoints yields.
 */
using Avalonia;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;
using System;
using System.Collections.Generic;

namespace SchemeManager.Controls.Objects
{
    public abstract class ObjectBase : ModelBase, IObject
    {
        #region Properties

        private Matrix transform;
        private StyleBase style;
        private bool isFilled;
        private bool isStroked;
        private ObjectTypesEnum type;


        public Matrix Transform { get => transform; set => this.Set(ref transform, value); }
        public StyleBase Style { get => style; set => this.Set(ref style, value); }
        public bool IsFilled { get => isFilled; set => this.Set(ref isFilled, value); }

        public bool IsStroked { get => isStroked; set => this.Set(ref isStroked, value); }
        public ObjectTypesEnum Type { get => type; set => this.Set(ref type, value); }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the state token from PushMatrix; the caller must keep it and hand it to
        /// EndTransform on the same dc so that every push is paired with its pop.
        /// </summary>
        public virtual object BeginTransform(object dc, Painter painter)
        {
            var transform = Transform;
            return painter.PushMatrix(dc, transform);
        }

        public virtual void EndTransform(object dc, Painter painter, object state)
        {
            var transform = Transform;
            painter.PopMatrix(dc, state);
        }

        public abstract object Copy();

        public abstract void Draw(object dc, Painter painter, double dx, double dy);


        /// <summary>
        /// Walks GetPoints and compares each vertex with (x, y) through PointObject.IsPointsEqual,
        /// passing 15 as its third argument; stops at the first match and returns false when the
        /// object yields no points.
        /// </summary>
        public bool IsExtremePoint(double x, double y)
        {
            foreach (PointObject point in GetPoints())
            {
                if (PointObject.IsPointsEqual(new PointObject(x, y), point, 15))
                    return true;
            }
            return false;
        }
        public void Highlite(bool value) { }

        public abstract void Move(double dx, double dy);

        public abstract IEnumerable<PointObject> GetPoints();

        public abstract bool CheckContains(PointObject point);

        public virtual string ToSvgString()
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
