/*
 * Path geometry as a list of figures plus Avalonia's fill rule, exportable as SVG path data.
 */
using Avalonia.Media;
using SchemeManager.Controls.Objects;
using System.Collections.ObjectModel;

namespace SchemeManager.Interfaces
{
    public interface IPathGeometry
    {
        ObservableCollection<IPathFigure> Figures { get; set; } //фигуры
        FillRule FillRule { get; set; } //правило заполнения

        string ToSvgString();
    }
}
