/*
 * A named layer that can export its content as SVG text.
 */
namespace SchemeManager.Interfaces
{
    public interface ILayer
    {
        string Name { get; set; }

        string ToSvgString();
    }
}
