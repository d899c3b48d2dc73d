using SchemeManager.Controls.Objects;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SchemeManager.Interfaces
{
    /// <summary>
    /// One connected figure: a start point followed by segments, each continuing from the previous
    /// end point.
    /// </summary>
    public interface IPathFigure
    {
        PointObject StartPoint { get; set; } //стартовая точка фигуры

        ObservableCollection<IPathSegment> Segments { get; set; } //сегменты фигуры

        bool IsClosed { get; set; } //закрыта ли фигура

        bool IsFilled { get; set; } //заполнена ли фигура

        IEnumerable<PointObject> GetPoints();

        string ToSvgString();
    }
}
