/*
 * A named layer of scheme objects that asks the given refresher to redraw whenever its collection
 * changes, hands its own painting to the painter, and builds its SVG by joining each object's
 * markup in collection order.
 */
using SchemeManager.Controls.Objects;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Services;
using System.Collections.ObjectModel;
using System.Text;

namespace SchemeManager.Models
{
    public class ObjectsLayer : ILayer
    {
        public string Name { get; set; }

        public ObservableCollection<IObject> Objects { get; } = new ObservableCollection<IObject>();

        public ObjectsLayer(Refresher refresher)
        {
            // Only changes to the collection itself trigger a refresh; edits to an object already
            // in it do not.
            Objects.CollectionChanged += (s, e) => refresher.Refresh();
        }

        public void Paint(object dc, Painter painter)
        {
            painter.DrawLayer(dc, this);
        }

        public string ToSvgString()
        {
            var sb = new StringBuilder();

            foreach (var obj in Objects)
            {
                // Section paths use the overload taking true, text objects are wrapped in a g
                // element of class text, and all others give their plain markup.
                if (obj is PathObject path && path.Type == ObjectTypesEnum.Section)
                    sb.Append(path.ToSvgString(true));
                else if (obj is TextObject)
                    sb.Append($"<g class=\"text\">{obj.ToSvgString()}</g>");
                else
                    sb.Append(obj.ToSvgString());
            }

            // An empty layer gives an empty string.
            return sb.ToString();
        }
    }
}
