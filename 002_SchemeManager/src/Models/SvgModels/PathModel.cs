/*
 * Parses SVG path data and style text into figures and a style, which `ToObject` wraps in a
 * `PathObject`. Setting `Data` rebuilds `Figures` from scratch. Move commands start figures, line
 * and arc commands add segments to the latest figure, and 'z' closes it.
 */
using Avalonia;
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace SchemeManager.Models.SvgModels
{
    public class PathModel : ISvgItem
    {
        private string data;
        private string styleStr;
        public string Data {
            get => data;
            set {
                data = value;
                // Group 1 is the command letter and groups 2 and 3 are the comma-separated numbers
                // after it. The optional groups 5 to 9 hold four space-separated values and a
                // final value after an optional comma. Group 10 captures a trailing 'z'.
                Regex pathRegex = new Regex(@"(M|L|A)(-?\d*\.*\d*E?-?\d*),(-?\d*\.*\d*E?-?\d*)( (-?\d*\.*\d*) (-?\d*\.*\d*) (-?\d*\.*\d*) (-?\d*\.*\d*)\,?(-?\d*\.*\d*))?(z?)");
                MatchCollection matches = pathRegex.Matches(value);
                Figures = new ObservableCollection<IPathFigure>();
                foreach (Match match in matches)
                {
                    // Each M opens a new open figure; L and A always append to the last figure, so
                    // the data must start with M or `Figures.Last()` throws.
                    if (match.Groups[1].Value == "M")
                    {
                        PathFigure figure = new PathFigure();
                        figure.IsClosed = false;
                        // Numbers are parsed with the invariant culture, where '.' is the decimal
                        // point; unparsable text gives 0.
                        double.TryParse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture, out double x);
                        double.TryParse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture, out double y);
                        figure.StartPoint = new PointObject(x, y);
                        Figures.Add(figure);
                    }
                    else if (match.Groups[1].Value == "L")
                    {
                        IPathFigure figure = Figures.Last();
                        if (figure.Segments == null)
                        {
                            figure.Segments = new ObservableCollection<IPathSegment>();
                        }
                        double.TryParse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture, out double x);
                        double.TryParse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture, out double y);
                        LineSegment lineSegment = new LineSegment(new PointObject(x, y));
                        figure.Segments.Add(lineSegment);
                    }
                    else if (match.Groups[1].Value == "A")
                    {
                        IPathFigure figure = Figures.Last();
                        if (figure.Segments == null)
                        {
                            figure.Segments = new ObservableCollection<IPathSegment>();
                        }
                        // For arcs, groups 2 and 3 are the width and height, group 5 is the
                        // rotation and group 6 is the large-arc flag ("1" means true). Groups 8
                        // and 9 are the end point; group 7 is not read.
                        double.TryParse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture, out double width);
                        double.TryParse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture, out double height);
                        double.TryParse(match.Groups[5].Value, System.Globalization.CultureInfo.InvariantCulture, out double angle);
                        bool isLarge = match.Groups[6].Value == "1";
                        double.TryParse(match.Groups[8].Value, System.Globalization.CultureInfo.InvariantCulture, out double x);
                        double.TryParse(match.Groups[9].Value, System.Globalization.CultureInfo.InvariantCulture, out double y);
                        ArcSegment arcSegment = new ArcSegment();
                        arcSegment.Width = width;
                        arcSegment.Height = height;
                        arcSegment.RotationAngle = angle;
                        arcSegment.IsLargeArc = isLarge;
                        arcSegment.Point = new PointObject(x, y);
                        figure.Segments.Add(arcSegment);
                    }
                    // A trailing 'z' on any command marks the most recent figure closed.
                    if (match.Groups[10].Value == "z" && Figures.LastOrDefault() is PathFigure closedFigure)
                    {
                        closedFigure.IsClosed = true;
                    }
                }
            }
        }

        public ObservableCollection<IPathFigure> Figures { get; set; }

        public string StyleStr {
            get => styleStr;
            set {
                styleStr = value;
                // Each assignment re-parses the style text, so `Style` always matches the latest
                // `StyleStr`.
                Style = SvgOpener.ParseStyle(value);
            }
        }

        public PointObject StartPoint { get; set; }
        public StyleBase Style { get; set; }

        public IObject ToObject()
        {
            var path = new PathObject();
            path.Style = this.Style;
            path.Transform = new Matrix(1, 0, 0, 1, 0, 0);
            path.Geometry = new PathGeometry();
            path.Geometry.Figures = this.Figures;
            return path;
        }

    }
}
