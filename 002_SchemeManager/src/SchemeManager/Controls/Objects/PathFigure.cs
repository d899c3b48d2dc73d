/*
 * One figure of a path: a start point followed by an observable list of segments, with closed and
 * filled flags. GetPoints and the SVG writer both take the start point first, then the segments in
 * list order.
 */
using Avalonia.Media;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace SchemeManager.Controls.Objects
{
    public class PathFigure : ModelBase, IPathFigure
    {
        private PointObject startPoint;
        private ObservableCollection<IPathSegment> segments;
        private bool isClosed;
        private bool isFilled;

        public PointObject StartPoint { get => startPoint; set => this.Set(ref startPoint, value); }
        public ObservableCollection<IPathSegment> Segments { get => segments; set => this.Set(ref segments, value); }
        public bool IsClosed { get => isClosed; set => this.Set(ref isClosed, value); }
        public bool IsFilled { get => isFilled; set => this.Set(ref isFilled, value); }

        public IEnumerable<PointObject> GetPoints()
        {
            yield return StartPoint;

            foreach (var item in Segments.SelectMany(s => s.GetPoints()))
            {
                yield return item;
            }
        }

        /// <summary>
        /// Concatenates each segment's own markup with no separator; an empty list gives an empty
        /// string.
        /// </summary>
        public string ToSvgString(ObservableCollection<IPathSegment> segments)
        {
            if (segments.Count() == 0)
                return string.Empty;

            StringBuilder svgMarkup = new StringBuilder();

            for (int i = 0; i < segments.Count(); i++)
            {
                svgMarkup.Append(segments[i].ToSvgString());
            }

            return svgMarkup.ToString();
        }

        /// <summary>
        /// Builds path data as "M" plus the start point, then the segment markup, then "z" when
        /// IsClosed; a null StartPoint or Segments drops just that part.
        /// </summary>
        public string ToSvgString()
        {
            return (StartPoint != null ? "M" + StartPoint.ToSvgString() : "") + (Segments != null ? ToSvgString(Segments) : "") + (IsClosed ? "z" : "");
        }
    }
}
