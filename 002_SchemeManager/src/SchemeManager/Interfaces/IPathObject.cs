/*
 * Anything that carries a path geometry that can be read and replaced.
 */
using SchemeManager.Controls.Objects;

namespace SchemeManager.Interfaces
{
    public interface IPathObject
    {
        IPathGeometry Geometry { get; set; } //геометрия
    }
}
