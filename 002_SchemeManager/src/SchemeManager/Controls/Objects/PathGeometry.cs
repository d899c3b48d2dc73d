/*
 * Collection of path figures with a fill rule, turned into SVG path data by joining each figure's
 * markup.
 */
using Avalonia.Media;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using System.Collections.ObjectModel;
using System.Text;

namespace SchemeManager.Controls.Objects
{
    public class PathGeometry : ModelBase, IPathGeometry
    {
        #region Properties

        private ObservableCollection<IPathFigure> figures;
        private FillRule fillRule;

        public ObservableCollection<IPathFigure> Figures { get => figures; set => this.Set(ref figures, value); }

        public FillRule FillRule { get => fillRule; set => this.Set(ref fillRule, value); }

        #endregion

        #region Methods
        /// <summary>
        /// Joins figures with one space between them and none at the end, so three figures with
        /// markups A, B and C give "A B C".
        /// </summary>
        public string ToSvgString(ObservableCollection<IPathFigure> figures)
        {
            if (figures.Count == 0)
                return string.Empty;

            StringBuilder svgMarkup = new StringBuilder();

            for (int i = 0; i < figures.Count; i++)
            {
                svgMarkup.Append(figures[i].ToSvgString());
                if (i != figures.Count - 1)
                {
                    svgMarkup.Append(" ");
                }
            }

            return svgMarkup.ToString();
        }
        /// <summary>
        /// Figures must be non-null here, since Count is read directly; an empty collection returns
        /// an empty string.
        /// </summary>
        public string ToSvgString()
        {
            if (Figures.Count > 0)
                return ToSvgString(Figures);
            return string.Empty;
        }
        #endregion

    }
}
