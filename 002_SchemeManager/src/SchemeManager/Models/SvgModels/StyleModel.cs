/*
 * Holds SVG fill and stroke style values, including opacities and stroke width, as raw strings.
 */
namespace SchemeManager.Models.SvgModels
{
    public class StyleModel
    {
        public string Fill { get; set; }
        public string FillOpacity { get; set; }
        public string Stroke { get; set; }
        public string StrokeWidth { get; set; }
        public string StrokeOpacity { get; set; }
    }
}
