/*
 * The contract each scheme object implements: a type tag, a style, drawing through a Painter with
 * an offset, in-place moving, handle points, hit and extreme-point tests, highlighting and SVG
 * export, plus property change notification.
 */
using SchemeManager.Enums;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;
using System.Collections.Generic;
using System.ComponentModel;
using SchemeManager.Controls.Objects;

namespace SchemeManager.Interfaces
{
    public interface IObject : INotifyPropertyChanged
    {
        ObjectTypesEnum Type { get; set; }

        void Draw(object dc, Painter renderer, double dx, double dy);
        void Move(double dx, double dy);
        StyleBase Style { get; set; }
        IEnumerable<PointObject> GetPoints();
        bool IsExtremePoint(double x, double y);
        void Highlite(bool value);
        string ToSvgString();
        bool CheckContains(PointObject point);
    }
}
