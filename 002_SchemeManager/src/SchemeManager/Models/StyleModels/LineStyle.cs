/*
 * Style class with no members of its own; everything comes from ModelBase.
 */
namespace SchemeManager.Models.StyleModels
{
    public class LineStyle : ModelBase
    {
    }
}
