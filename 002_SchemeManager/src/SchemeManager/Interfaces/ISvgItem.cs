/*
 * An item that converts itself into a scheme object.
 */
using SchemeManager.Enums;
using SchemeManager.Models.StyleModels;

namespace SchemeManager.Interfaces
{
    public interface ISvgItem
    {
        IObject ToObject();
    }
}
