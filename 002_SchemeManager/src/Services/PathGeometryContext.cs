/*
 * Builds figures on one geometry. BeginFigure creates a figure through ObjectsCreator, adds it to
 * the geometry and makes it current, and LineTo and ArcTo append segments to that current figure.
 * BeginFigure must be called before any segment, because figure starts as null. Starting a new
 * figure leaves the earlier ones in the geometry.
 */
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;

namespace SchemeManager.Services
{
    public class PathGeometryContext
    {
        private readonly ObjectsCreator creator;
        private readonly IPathGeometry geometry;
        private IPathFigure figure;

        public PathGeometryContext(ObjectsCreator creator, IPathGeometry geometry)
        {
            this.creator = creator;
            this.geometry = geometry;
        }

        public void BeginFigure(PointObject start, bool isFilled, bool closed)
        {
            figure = creator.CreatePathFigure(start, isFilled, closed);
            geometry.Figures.Add(figure);
        }

        public void LineTo(PointObject point, bool isStroked = true)
        {
            figure.Segments.Add(creator.CreateLineSegment(point, isStroked));
        }

        public void ArcTo(PointObject point, double width, double height, double rotationAngle, bool isLargeArc, bool isStroked)
        {
            figure.Segments.Add(creator.CreateArcSegment(point, width, height, rotationAngle, isLargeArc, isStroked));
        }
    }
}
